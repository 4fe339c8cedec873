using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Enums;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Shared helper for projecting ticket query results to TicketSummaryDto.
/// </summary>
internal static class TicketSummaries
{
    /// <summary>
    /// Projects a page of tickets to TicketSummaryDto with status chips and kitchen counts.
    /// Handles the chip loading, kitchen count calculation, and final projection logic.
    /// </summary>
    public static async Task<List<TicketSummaryDto>> ProjectPageAsync(
        ITenantDbContext db,
        IQueryable<Ticket> query,
        int skip,
        int take,
        CancellationToken ct,
        bool oldestFirst = false,
        DateTime? todayFrom = null)
    {
        // Left join with TicketType for the type names
        var joined =
            from t in query
            join tt in db.TicketTypes on t.TicketTypeId equals tt.Id into types
            from tt in types.DefaultIfEmpty()
            select new { t, tt };

        // Newest first by default. With oldestFirst and todayFrom, tickets created today sort
        // ahead of older ones (key 0 before 1), each block oldest first; e.g. today 09:00 and
        // 10:00 come before yesterday 18:00.
        var ordered = !oldestFirst
            ? joined.OrderByDescending(x => x.t.CreatedAt)
            : todayFrom is { } todayStart
                ? joined.OrderBy(x => x.t.CreatedAt < todayStart ? 1 : 0)
                    .ThenBy(x => x.t.CreatedAt)
                : joined.OrderBy(x => x.t.CreatedAt);

        // Ordering must precede Skip/Take so pages stay stable across calls; the subqueries below
        // run once per ticket on the page in the same database query.
        var page = await ordered
            .Skip(skip)
            .Take(take)
            .Select(x => new
            {
                Id = x.t.Id,
                TenantId = x.t.TenantId,
                BranchId = x.t.BranchId,
                TicketNumber = x.t.TicketNumber,
                DisplayNumber = x.t.DisplayNumber,
                State = x.t.State,
                CreatedByUserId = x.t.CreatedByUserId,
                GrandTotal = x.t.GrandTotal,
                TotalPaid = x.t.TotalPaid,
                RemainingBalance = x.t.RemainingBalance,
                Currency = x.t.Currency,
                OrderLineCount = x.t.OrderLines.Count,
                CreatedAt = x.t.CreatedAt,
                ClosedAt = x.t.ClosedAt,
                TicketTypeId = x.tt == null ? (Guid?)null : x.tt.Id,
                TicketTypeNameAr = x.tt == null ? null : x.tt.NameAr,
                TicketTypeNameEn = x.tt == null ? null : x.tt.NameEn,
                RunningTimerCount = db.TicketTimers.Count(tt => tt.TicketId == x.t.Id && tt.State == "Running"),
                UnsentLineCount = x.t.OrderLines.Count(l => l.SentAt == null && l.State == "New" && l.TimerId == null),
                MainGroupId = (
                    from l in db.TicketStateGroupTicketTypes
                    join g in db.TicketStateGroups on l.GroupId equals g.Id
                    where l.TicketTypeId == x.t.TicketTypeId && g.IsActive
                    orderby l.IsMain descending, g.SortOrder, g.NameEn
                    select (Guid?)g.Id)
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        // Load status chips for the page
        var chips = await TicketStatusChips.ForTicketsAsync(db, page.Select(p => p.Id).ToList(), ct);

        // ─── Kitchen activity: work still to send ─────────────────────
        // One batched query for the tickets that still have unsent lines.
        var kitchenUnsent = await KitchenRoutes.UnsentKitchenLineCountsAsync(
            db,
            page.Where(p => p.UnsentLineCount > 0)
                .Select(p => (p.Id, p.TenantId, p.BranchId))
                .ToList(),
            ct);

        // Project to DTOs
        return page.Select(t =>
        {
            // A ticket with no chips gets an empty list, never null, so the DTO always carries a
            // chip collection.
            var statusChips = chips.TryGetValue(t.Id, out var ticketChips) ? ticketChips : new List<TicketStatusChipDto>();
            var main = t.MainGroupId.HasValue ? t.MainGroupId.Value : (Guid?)null;
            // The main chip comes only from this ticket's own chips; if the main group has no chip
            // on the ticket, mainChip stays null.
            var mainChip = main is { } m && ticketChips is not null ? ticketChips.FirstOrDefault(c => c.GroupId == m) : null;

            // A state string that does not parse as TicketState falls back to New, while the
            // money chip still gets the raw string.
            return new TicketSummaryDto(
                t.Id, t.TenantId, t.BranchId,
                t.TicketNumber, t.DisplayNumber,
                Enum.TryParse<TicketState>(t.State, out var parsedState) ? parsedState : TicketState.New, t.CreatedByUserId,
                t.GrandTotal, t.TotalPaid, t.RemainingBalance, t.Currency,
                t.OrderLineCount, t.CreatedAt,
                t.TicketTypeId,
                t.TicketTypeNameAr,
                t.TicketTypeNameEn,
                statusChips, t.RunningTimerCount,
                TicketMoneyChip.From(t.State, t.TotalPaid, t.RemainingBalance, t.RunningTimerCount),
                mainChip,
                kitchenUnsent.GetValueOrDefault(t.Id),
                t.ClosedAt
            );
        }).ToList();
    }
}
