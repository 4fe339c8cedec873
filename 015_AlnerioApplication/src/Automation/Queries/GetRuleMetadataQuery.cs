/*
 * Builds rule metadata by mapping each injected event and action descriptor to DTOs and reading
 * the current tenant's departments, behind the settings:manage permission. Each event DTO also
 * lists the action types for which RuleActionEventFit.Misfit returns a result, so the action
 * descriptors are enumerated once more for every event.
 */
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Queries;

public record GetRuleMetadataQuery : IRequest<RuleMetadataDto>, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through the
    /// IRequirePermission interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class GetRuleMetadataQueryHandler(
    IEnumerable<IEventTypeDescriptor> eventDescriptors,
    IEnumerable<IActionTypeDescriptor> actionDescriptors,
    ITenantDbContext db,
    ICurrentTenantService tenant)
    : IRequestHandler<GetRuleMetadataQuery, RuleMetadataDto>
{
    public async Task<RuleMetadataDto> Handle(GetRuleMetadataQuery request, CancellationToken ct)
    {
        var events = eventDescriptors.Select(MapEvent).ToList();
        var actions = actionDescriptors.Select(a => new ActionTypeDescriptorDto(
            a.ActionType, a.DisplayNameAr, a.DisplayNameEn,
            a.Parameters.Select(p =>
                new ActionParameterDescriptorDto(p.ParameterName, p.DisplayNameAr, p.DisplayNameEn,
                    p.ParameterType.ToString(), p.IsRequired, p.DefaultValue)).ToList()))
            .ToList();

        // The query is read-only and filtered by tenant. Ordering by Id after SortOrder keeps
        // departments with equal SortOrder in a fixed order.
        var departments = await db.Departments.AsNoTracking()
            .Where(d => d.TenantId == tenant.TenantId)
            .OrderBy(d => d.SortOrder).ThenBy(d => d.Id)
            .Select(d => new RuleDepartmentDto(d.Id, d.NameAr, d.NameEn, d.IsActive))
            .ToListAsync(ct);

        return new RuleMetadataDto(events, actions, departments);
    }

    /// <summary>
    /// Field types go out as their ToString text.
    /// </summary>
    private EventTypeDescriptorDto MapEvent(IEventTypeDescriptor e) => new(
        e.EventType, e.DisplayNameAr, e.DisplayNameEn,
        e.Fields.Select(f => new EventFieldDescriptorDto(
            f.FieldPath, f.DisplayNameAr, f.DisplayNameEn, f.FieldType.ToString(), f.IsLegacy, f.IsDerived, f.Options)).ToList(),
        Services.RuleDepartmentScope.Supports(e.EventType),
        actionDescriptors.Where(a => RuleActionEventFit.Misfit(a, e) is not null).Select(a => a.ActionType).ToList(),
        e.BeforeSave);
}
