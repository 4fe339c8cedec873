using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Queries;

/// <summary>
/// Each query is filtered by the current tenant, except the ticket and timer lookups, which are
/// keyed only by entity ids gathered from this tenant's rows.
/// </summary>
public class GetScreenItemsQueryHandler(
    ICurrentTenantService tenant, ITenantDbContext db,
    ILogger<GetScreenItemsQueryHandler> logger) : IRequestHandler<GetScreenItemsQuery, List<EntityScreenItemDto>>
{
    public async Task<List<EntityScreenItemDto>> Handle(GetScreenItemsQuery request, CancellationToken ct)
    {
        logger.LogInformation("Getting screen items for screen {ScreenId}, tenant {TenantId}",
            request.ScreenId, tenant.TenantId);

        // Resolve the screen's EntityTypeId plus its ScreenType, which decides
        // which "empty" entities are offered as extra slots.
        var screen = await db.EntityScreens
            .Where(s => s.Id == request.ScreenId && s.TenantId == tenant.TenantId)
            .Select(s => new { s.EntityTypeId, s.ScreenType })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(EntityScreen), request.ScreenId);

        // The screen's entity type limits which instances can be offered as empty slots.
        var screenTypeId = screen.EntityTypeId;
        // Only the exact word Grid, in any letter case, counts as a Grid screen. Every other
        // value, including null, is treated as non-Grid.
        var isGrid = string.Equals(screen.ScreenType, "Grid", StringComparison.OrdinalIgnoreCase);

        // Slot rows: just (ItemId, EntityInstanceId, Name, CurrentState, SortOrder, X, Y, Width, Height, BorderRadius, DisplayText).
        var slotPrefetch = await db.EntityScreenItems.AsNoTracking()
            .Join(db.EntityInstances.AsNoTracking(),
                si => si.EntityInstanceId,
                ei => ei.Id,
                (si, ei) => new { si, ei })
            .Where(x => x.si.ScreenId == request.ScreenId
                     && x.si.TenantId == tenant.TenantId)
            .Select(x => new
            {
                Id = x.si.Id,
                EntityInstanceId = x.si.EntityInstanceId,
                Name = x.ei.Name,
                CurrentState = x.ei.CurrentState,
                SortOrder = x.si.SortOrder,
                X = x.si.X,
                Y = x.si.Y,
                Width = x.si.Width,
                Height = x.si.Height,
                BorderRadius = x.si.BorderRadius,
                DisplayText = x.si.DisplayText,
            })
            .ToListAsync(ct);

        // Empty-slot source: every active instance of this entity type that doesn't already
        // occupy a slot on this screen. On non-Grid screens, instances placed on any screen
        // are left out as well.
        // Sorted alphabetically (ordinal) so the visual order is identical across renders.
        var onScreen = slotPrefetch.Select(i => i.EntityInstanceId).ToHashSet();
        var allOfType = await db.EntityInstances.AsNoTracking()
            .Where(e => e.TenantId == tenant.TenantId
                     && e.EntityTypeId == screenTypeId
                     && e.IsActive)
            .Where(e => isGrid
                     || !db.EntityScreenItems.Any(si => si.EntityInstanceId == e.Id && si.TenantId == tenant.TenantId))
            .Select(e => new { e.Id, e.Name, e.CurrentState })
            .ToListAsync(ct);
        // The onScreen check matters mainly for Grid screens, where the query above keeps
        // instances that are already placed.
        var emptyCandidates = allOfType
            .Where(e => !onScreen.Contains(e.Id))
            .OrderBy(e => e.Name, StringComparer.Ordinal)
            .ToList();

        // Distinct is kept so an id never repeats in the IN list sent to the database by the
        // ticket and timer queries below.
        var allIds = slotPrefetch.Select(i => i.EntityInstanceId)
            .Concat(emptyCandidates.Select(u => u.Id))
            .Distinct()
            .ToList();

        // Single round trip for active tickets across all entities on this screen.
        var activeTickets = await db.TicketEntityLinks.AsNoTracking()
            .Join(db.Tickets.AsNoTracking(),
                tel => tel.TicketId,
                t => t.Id,
                (tel, t) => new { tel.EntityId, t.Id, t.TicketNumber, t.DisplayNumber, t.State, t.GrandTotal, t.TotalPaid, t.CreatedAt })
            .Where(x => allIds.Contains(x.EntityId) && x.State != "Closed" && x.State != "Voided")
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new { x.EntityId, x.Id, x.TicketNumber, x.DisplayNumber, x.State, x.GrandTotal, x.TotalPaid, x.CreatedAt })
            .ToListAsync(ct);

        // Tickets arrive newest first, so the first of each group is the entity's most recent open
        // ticket; older open tickets on the same entity are dropped.
        var activeTicketByEntity = activeTickets
            .GroupBy(x => x.EntityId)
            .ToDictionary(g => g.Key, g =>
            {
                var first = g.First();
                return new ActiveTicketSummaryDto(
                    first.Id, first.TicketNumber, first.DisplayNumber, first.State,
                    first.GrandTotal, first.TotalPaid, first.CreatedAt,
                    null, null);
            });

        // Layer running-timer fields onto each ActiveTicketSummary. If several running
        // timers point at the same entity, the last one read wins.
        var runningStarts = await db.TicketTimers.AsNoTracking()
            .Join(db.Tickets.AsNoTracking(),
                tt => tt.TicketId,
                t => t.Id,
                (tt, t) => new { tt, t })
            .Where(x => x.tt.State == "Running"
                     && x.tt.EntityId != null
                     && allIds.Contains(x.tt.EntityId.Value))
            .Select(x => new
            {
                EntityId = x.tt.EntityId!.Value,
                x.tt.StartedAt,
                x.t.Id, x.t.TicketNumber, x.t.DisplayNumber, x.t.State,
                x.t.GrandTotal, x.t.TotalPaid, x.t.CreatedAt,
            })
            .ToListAsync(ct);

        // One timestamp is read for the whole batch, so every tile carries the same current time.
        var nowUtc = DateTime.UtcNow;
        // A running timer replaces the summary built above with one from the timer's own ticket,
        // even when that ticket is older or is in a closed state, since this query does not filter
        // on ticket state.
        foreach (var ret in runningStarts)
        {
            activeTicketByEntity[ret.EntityId] = new ActiveTicketSummaryDto(
                ret.Id, ret.TicketNumber, ret.DisplayNumber, ret.State,
                ret.GrandTotal, ret.TotalPaid, ret.CreatedAt,
                ret.StartedAt, nowUtc);
        }

        // Persisted slots first (sorted by SortOrder, then Name),
        // followed by one ephemeral slot per "empty" live entity.
        var slotItems = slotPrefetch
            .OrderBy(i => i.SortOrder)
            .ThenBy(i => i.Name)
            .Select(i =>
            {
                // A missing key leaves act null, so a tile without an open ticket or running timer
                // carries no summary.
                activeTicketByEntity.TryGetValue(i.EntityInstanceId, out var act);
                return new EntityScreenItemDto(
                    i.Id, i.EntityInstanceId, i.Name, i.CurrentState, i.SortOrder,
                    i.X, i.Y,
                    i.Width, i.Height,
                    i.BorderRadius,
                    i.DisplayText, act, IsOnScreen: true);
            })
            .ToList();

        // Empty slots are numbered after the highest saved SortOrder, so they always sort after
        // the saved tiles. With saved orders 0, 3 and 7, the first empty slot gets 8, the next 9.
        // With no saved tiles they start at 0.
        var nextSort = slotPrefetch.Count == 0 ? 0 : slotPrefetch.Max(i => i.SortOrder) + 1;
        foreach (var ar in emptyCandidates)
        {
            activeTicketByEntity.TryGetValue(ar.Id, out var @as);
            // Empty slots have no server-side row, so the entity id doubles as the item id.
            slotItems.Add(new EntityScreenItemDto(
                ar.Id, ar.Id, ar.Name, ar.CurrentState,
                nextSort++,
                0, 0, 0, 0, 8, null,
                @as, IsOnScreen: false));
        }

        // The list always holds the saved tiles in order first, then the empty slots in name
        // order.
        return slotItems;
    }
}
