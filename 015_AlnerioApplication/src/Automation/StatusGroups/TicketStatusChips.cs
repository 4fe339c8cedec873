/*
 * Reads the status values stored for a batch of tickets, joins each to its group and state
 * definition, and returns per-ticket lists of chip DTOs built by TicketStatusWriter.Chip. Filter
 * narrows a ticket query by one status group, only where the ticket's type is linked to that
 * group, either to tickets holding no value there or to tickets holding one.
 */
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

public static class TicketStatusChips
{
    public static async Task<Dictionary<Guid, List<TicketStatusChipDto>>> ForTicketsAsync(
        ITenantDbContext db,
        List<Guid> ticketIds,
        CancellationToken ct)
    {
        // An empty id list returns an empty dictionary without querying; tickets that have no
        // status values are left out of the result rather than mapped to empty lists.
        if (ticketIds.Count == 0)
            return [];

        var rows = await (
                from v in db.TicketStatusValues.AsNoTracking()
                join g in db.TicketStateGroups.AsNoTracking() on v.GroupId equals g.Id
                join s in db.TicketStateDefinitions.AsNoTracking() on v.StateId equals s.Id
                where ticketIds.Contains(v.TicketId)
                select new { v.TicketId, Group = g, State = s, v.ChangedAt })
            .ToListAsync(ct);

        return rows
            .GroupBy(r => r.TicketId)
            .ToDictionary(
                x => x.Key,
                x => x.OrderBy(r => r.Group.SortOrder)
                    .ThenBy(r => r.Group.NameEn, StringComparer.Ordinal)
                    .Select(r => TicketStatusWriter.Chip(r.Group, r.State, r.ChangedAt))
                    .ToList());
    }

    public static IQueryable<Ticket> Filter(
        IQueryable<Ticket> query,
        ITenantDbContext db,
        Guid? groupId,
        Guid? stateId,
        bool none)
    {
        // Without a group id the query is returned unchanged, and stateId and none are then
        // ignored.
        if (groupId is not { } g)
            return query;

        query = query.Where(t => t.State != "Voided");

        if (none)
        {
            // When none is set, stateId is ignored, and tickets whose type is not linked to the
            // group never match.
            return query.Where(t =>
                db.TicketStateGroupTicketTypes.Any(l => l.GroupId == g && l.TicketTypeId == t.TicketTypeId)
                && !db.TicketStatusValues.Any(v => v.TicketId == t.Id && v.GroupId == g));
        }

        return query.Where(t =>
            db.TicketStateGroupTicketTypes.Any(l => l.GroupId == g && l.TicketTypeId == t.TicketTypeId)
            && db.TicketStatusValues.Any(v => v.TicketId == t.Id && v.GroupId == g && (stateId == null || v.StateId == stateId)));
    }
}
