using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// A cached compiled rule with safe primitives as carriers.
/// Condition is the JSON AST. Actions carry their type, parameters and execution mode.
/// </summary>
public record CachedRule(
    Guid RuleId,
    string Name,
    string EventType,
    int Priority,
    JsonElement Condition,
    IReadOnlyList<CachedRuleAction> Actions,
    IReadOnlySet<Guid>? DepartmentIds = null
);

/// <summary>
/// A cached rule action as a safe primitive record.
/// Contains the action type (e.g., "EmailAction", "WebhookAction"), parameters, and execution mode.
/// This is what gets cached—no domain entities (RuleAction EF model) cross cache boundaries.
/// </summary>
public record CachedRuleAction(
    string ActionType,
    JsonElement Parameters,
    string ExecutionMode,
    bool ContinueOnError = true,
    Guid ActionId = default
);
