/*
 * Builds, for one ticket, the status groups that apply to its ticket type, each with its ordered
 * states, a main flag and the ticket's current state. Three no-tracking queries run in turn: the
 * type-to-group mapping, then state definitions and the ticket's stored values for those groups,
 * combined in memory.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

public static class TicketApplicableGroups
{
    public static async Task<List<ApplicableGroup>> LoadAsync(
        ITenantDbContext db,
        Guid ticketId,
        Guid ticketTypeId,
        CancellationToken ct,
        bool includeHidden = false)
    {
        // Pull every group whose ticket-type mapping includes this ticket type.
        var pivotQuery = db.TicketStateGroupTicketTypes.AsNoTracking()
            .Join(db.TicketStateGroups.AsNoTracking(),
                l => l.GroupId,
                g => g.Id,
                (l, g) => new { l, g })
            .Where(x => x.l.TicketTypeId == ticketTypeId && (includeHidden || x.g.IsActive));

        var pivot = await pivotQuery
            .Select(x => new { Group = x.g, IsMain = x.l.IsMain })
            .ToListAsync(ct);
        // With no mapped groups it returns early, which also guarantees sorted[0] below exists.
        if (pivot.Count == 0) return [];

        var groupIds = pivot.Select(x => x.Group.Id).ToList();

        var allStates = await db.TicketStateDefinitions.AsNoTracking()
            .Where(s => groupIds.Contains(s.GroupKey))
            .ToListAsync(ct);

        // Keyed by group, so two stored values for one group would make ToDictionaryAsync throw.
        var values = await db.TicketStatusValues.AsNoTracking()
            .Where(v => v.TicketId == ticketId && groupIds.Contains(v.GroupId))
            .ToDictionaryAsync(v => v.GroupId, v => v.StateId, ct);

        var sorted = pivot.OrderBy(x => x.Group.SortOrder).ThenBy(x => x.Group.NameEn, StringComparer.Ordinal).ToList();
        // The first main-flagged group in sort order wins, so only one is marked main; with none
        // flagged, the first sorted group becomes main.
        var mainId = (sorted.FirstOrDefault(x => x.IsMain) ?? sorted[0]).Group.Id;

        return sorted.Select(x => new ApplicableGroup(
            Group: x.Group,
            IsMain: x.Group.Id == mainId,
            States: allStates
                .Where(s => s.GroupKey == x.Group.Id)
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.Name, StringComparer.Ordinal)
                .ToList(),
            CurrentStateId: values.TryGetValue(x.Group.Id, out var stateId) ? stateId : null))
            .ToList();
    }
}
