/*
 * Defines the request for creating an automation rule, answered with a RuleDto, plus the shape of
 * each action it carries. Conditions and action parameters stay raw JSON strings, and the rule and
 * each action have their own SortOrder.
 */
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Commands;

public record CreateRuleCommand(
    string Name, 
    string EventType, 
    string? ConditionsJson, 
    int SortOrder, 
    List<CreateRuleActionDto> Actions,
    List<Guid>? DepartmentIds = null
) : IRequest<RuleDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation keeps the permission string off the record's public members, so it
    /// is reachable only through an IRequirePermission reference.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>
/// ExecutionMode is free text here, and ContinueOnError is true unless the caller passes false.
/// </summary>
public record CreateRuleActionDto(string ActionType, string? ParametersJson, int SortOrder, string ExecutionMode, bool ContinueOnError = true);
