using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Host-provided, condition-type-scoped pre-evaluation data source — the rule
/// engine's condition-side counterpart to <see cref="IRuleActionHandler"/>.
///
/// Before evaluating events, the engine scans the cached rules' condition trees
/// for leaves whose <c>conditionType</c> has a registered source, calls the
/// matching source once per (source, event), and threads the results into the
/// evaluation context. Sources may query their own persisted state inside
/// <see cref="LoadAsync"/>, scoped to the condition type they own.
/// Registered once at startup (idempotent per type).
/// </summary>
public interface IRuleConditionPropertySource
{
    /// <summary>
    /// The condition type name this source owns — one source per condition type.
    /// </summary>
    string ConditionType { get; }

    /// <summary>
    /// Loads the per-event data this source contributes, keyed by result name.
    /// Returning <c>null</c> or an empty dictionary means this source had nothing
    /// to contribute for this event — the condition then sees no keyed entry and
    /// its fallback behavior applies.
    /// </summary>
    Task<IReadOnlyDictionary<string, object>?> LoadAsync(IRuleEvent ruleEvent, CancellationToken ct);

    /// <summary>
    /// Property-name substrings the rule cache must consider as evaluation-input
    /// leaves in addition to its built-in <c>conditionType == "property"</c> scan,
    /// so that rules subscribe to the event types this source enriches.
    /// Defaults to <see cref="ConditionType"/> — a source whose materialized key
    /// contains the condition type name needs no override. Override when the
    /// source's materialized keys use their own, distinct substrings.
    /// </summary>
    public IReadOnlyList<string> TriggerTokens => [ConditionType];
}
