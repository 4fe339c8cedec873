/*
 * Builds ticket status group DTOs from the tenant database and answers the admin list query.
 * LoadGroupsAsync runs one query each for the matching groups, their states, transitions,
 * ticket-type links and status-history usage. It then joins these rows in memory by group id.
 * LoadGroupAsync reuses it for a single id. The list handler puts the MONEY group from
 * MoneyGroup.LoadAsync first, then the tenant's own groups.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>Shared loader for ticket status groups.</summary>
public static class TicketStatusQueries
{
    /// <summary>
    /// Single() throws when no group has this id, so callers must pass an existing group.
    /// </summary>
    public static async Task<TicketStatusGroupDto> LoadGroupAsync(ITenantDbContext db, Guid groupId, CancellationToken ct)
        => (await LoadGroupsAsync(db, g => g.Id == groupId, activeStatesOnly: false, ct)).Single();

    // activeStatesOnly drops deactivated states (and transitions into them);
    // the admin screen passes false (it shows everything).
    internal static async Task<List<TicketStatusGroupDto>> LoadGroupsAsync(
        ITenantDbContext db, System.Linq.Expressions.Expression<Func<TicketStateGroup, bool>> filter,
        bool activeStatesOnly, CancellationToken ct)
    {
        // This SortOrder-then-NameEn order carries straight into the returned list.
        List<TicketStateGroup> groups = await db.TicketStateGroups.AsNoTracking()
            .Where(filter).OrderBy(g => g.SortOrder).ThenBy(g => g.NameEn).ToListAsync(ct);
        // Every child query filters by these ids; if no group matches, all child lists come back
        // empty and the result is an empty list.
        var ids = groups.Select(g => g.Id).ToList();
        List<TicketStateDefinition> states = await db.TicketStateDefinitions.AsNoTracking()
            .Where(s => ids.Contains(s.GroupKey) && (!activeStatesOnly || s.IsActive)).ToListAsync(ct);
        List<TicketStateTransition> transitions = await db.TicketStateTransitions.AsNoTracking()
            .Where(t => ids.Contains(t.GroupKey)).ToListAsync(ct);
        List<TicketStateGroupTicketType> links = await db.TicketStateGroupTicketTypes.AsNoTracking()
            .Where(l => ids.Contains(l.GroupId)).ToListAsync(ct);
        // Only the distinct group ids that appear in history are fetched; a group counts as used
        // if any history row references it.
        List<Guid> used = await db.TicketStatusHistory.AsNoTracking()
            .Where(h => ids.Contains(h.GroupId)).Select(h => h.GroupId).Distinct().ToListAsync(ct);
        var usedSet = used.ToHashSet();

        // States sort by SortOrder, then ordinal Name; with equal SortOrder, "Open" precedes
        // "closed" because uppercase sorts first ordinally. Transitions match states by Name
        // string, not by id. Both money-effect picks see only the group's loaded states, so with
        // activeStatesOnly an inactive state is never picked, and a null pick yields a null id.
        return groups.Select(g => new TicketStatusGroupDto(
            g.Id, g.Code, g.NameAr, g.NameEn, g.SortOrder, g.IsActive,
            usedSet.Contains(g.Id),
            links.Where(l => l.GroupId == g.Id).Select(l => l.TicketTypeId).Order().ToList(),
            states.Where(s => s.GroupKey == g.Id).OrderBy(s => s.SortOrder).ThenBy(s => s.Name, StringComparer.Ordinal)
                          .Select(s => new TicketStatusStateDto(s.Id, s.Name, s.DisplayNameAr, s.DisplayNameEn,
                              s.Color, s.IsInitial, s.IsTerminal, s.IsActive, s.SortOrder, s.MoneyEffect.ToString())).ToList(),
            // With activeStatesOnly, transitions whose To state is deactivated
            // are filtered out.
            transitions.Where(t => t.GroupKey == g.Id
                    && (!activeStatesOnly || states.Any(s => s.GroupKey == g.Id && s.Name == t.ToState)))
                .OrderBy(t => t.FromState, StringComparer.Ordinal).ThenBy(t => t.ToState, StringComparer.Ordinal)
                .Select(t => new TicketStatusTransitionDto(t.FromState, t.ToState, t.RequiredPermission)).ToList(),
            false, // computed by the caller
            // Ticket types whose link is flagged IsMain.
            links.Where(l => l.GroupId == g.Id && l.IsMain)
                .Select(l => l.TicketTypeId).Order().ToList(),
            // Money-effect picks — single-state picks per group.
            StatusEffectPicks.Pick(states.Where(s => s.GroupKey == g.Id),
                Alnerio.Domain.Automation.Enums.StatusMoneyEffect.ClosesTicket)?.Id,
            StatusEffectPicks.Pick(states.Where(s => s.GroupKey == g.Id),
                Alnerio.Domain.Automation.Enums.StatusMoneyEffect.VoidsTicket)?.Id)).ToList();
    }
}

/// <summary>
/// The request carries no data; the permission is implemented explicitly, so it is read only
/// through IRequirePermission.
/// </summary>
public record ListTicketStatusGroupsQuery : IRequest<List<TicketStatusGroupDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>Lists ALL groups for the admin screen, with the synthetic MONEY
/// group first. Tenant isolation comes from an explicit TenantId equality.</summary>
public class ListTicketStatusGroupsQueryHandler(
    Common.Interfaces.ITenantDbContext db, Common.Interfaces.ICurrentTenantService tenant)
    : IRequestHandler<ListTicketStatusGroupsQuery, List<TicketStatusGroupDto>>
{
    public async Task<List<TicketStatusGroupDto>> Handle(ListTicketStatusGroupsQuery request, CancellationToken ct)
    {
        var tenantId = tenant.TenantId;

        // Synthetic MONEY group comes first.
        var moneyDto = await MoneyGroup.LoadAsync(db, tenantId, ct);

        // The only tenant restriction here is the TenantId equality in this filter, which passes
        // false so deactivated states stay visible.
        var groups = await TicketStatusQueries.LoadGroupsAsync(db, g => g.TenantId == tenantId, activeStatesOnly: false, ct);

        // The capacity fits MONEY plus every group. MONEY stays at index 0, and the loaded groups
        // keep their order.
        var list = new List<TicketStatusGroupDto>(1 + groups.Count) { moneyDto };
        list.AddRange(groups);
        return list;
    }
}

/// <summary>Requests the status groups for one ticket type. No permission gate.</summary>
public record GetTicketStatusGroupsForTypeQuery(Guid? TicketTypeId) : IRequest<List<TicketStatusGroupDto>>;
