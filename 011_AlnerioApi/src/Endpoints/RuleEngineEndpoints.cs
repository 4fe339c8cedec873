/*
 * Declares the immutable request records that carry rule-engine input: rule definitions with their
 * actions, department scoping, enable toggles and automation triggers.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Alnerio.Api.Endpoints;

public record ToggleRuleRequest(bool IsEnabled);
public record RestoreMissingDefaultRuleRequest(string Key);
/// <summary>
/// DepartmentIds is optional and stays null when omitted, while conditions arrive as a raw JSON
/// string.
/// </summary>
public record CreateRuleRequest(
    string Name,
    string EventType,
    string ConditionsJson,
    int SortOrder,
    List<RuleActionRequest> Actions,
    List<Guid>? DepartmentIds = null);
public record UpdateRuleRequest(
    string Name,
    string EventType,
    string ConditionsJson,
    int SortOrder,
    bool IsEnabled,
    List<RuleActionRequest> Actions,
    List<Guid>? DepartmentIds = null);
public record SetRuleDepartmentsRequest(List<Guid> DepartmentIds);
/// <summary>
/// ContinueOnError is true unless a caller sets it.
/// </summary>
public record RuleActionRequest(
    string ActionType,
    string ParametersJson,
    int SortOrder,
    string ExecutionMode,
    bool ContinueOnError = true);
public record TriggerAutomationRequest(string CommandKey, Guid? TicketId);
