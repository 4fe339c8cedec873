/*
 * Describes a full edit of a rule: its name, event type, conditions, order, enabled flag and
 * action list, with an optional department scope. Running it requires the settings:manage
 * permission.
 */
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Printing;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// DepartmentIds is optional and is null when the caller leaves it out.
/// </summary>
public record UpdateRuleCommand(
    Guid RuleId,
    string Name,
    string EventType,
    string ConditionsJson,
    int SortOrder,
    bool IsEnabled,
    List<CreateRuleActionDto> Actions,
    List<Guid>? DepartmentIds = null) : IRequest<RuleDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Declared as an explicit interface member, so the permission string is reachable only through
    /// IRequirePermission and not as a public property of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}
