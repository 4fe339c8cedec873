/*
 * Immutable records carrying a rule simulation's result: overall, condition and scope outcomes,
 * each condition's outcome, each action's selection flag, and error messages.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Automation.Queries;

public record SimulatedConditionDto(string Path, string Type, string Field, string Operator, string Expected, string Outcome);

public record SimulatedActionDto(string ActionType, int SortOrder, string ExecutionMode, bool Selected);

/// <summary>
/// Record equality compares these List members by reference, so two results with identical contents
/// are not equal.
/// </summary>
public record RuleSimulationDto(
    string Outcome,
    string ConditionOutcome,
    string ScopeOutcome,
    List<SimulatedConditionDto> Conditions,
    List<SimulatedActionDto> Actions,
    List<string> Errors);
