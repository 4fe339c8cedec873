using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// Reopen an EARLY-closed day — today's day only (DES-shared §4.2(e)); a closed past day is
/// NEVER reopenable (§7.7). Undoes the most recent early close of today and recomputes the
/// SAME day. Rules: (1) always available after an early close; (2) only today's day; (3) only
/// a manual close (a deactivate's day write-off is not undone).
/// </summary>
public sealed record ReopenAvailabilityDayCommand(Guid? BranchId = null, Guid? ProductId = null)
    : IRequest<List<DailyAvailabilityRowDto>>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    // Dedicated activity permission for the action (§4.3, §7.7).
    string IRequirePermission.RequiredPermission => "pos:daily_quantities";
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}

public sealed class ReopenAvailabilityDayCommandHandler(
    ITenantDbContext db, ICurrentTenantService tenant, DailyAvailabilityLedger ledger)
    : IRequestHandler<ReopenAvailabilityDayCommand, List<DailyAvailabilityRowDto>>
{
    public async Task<List<DailyAvailabilityRowDto>> Handle(
        ReopenAvailabilityDayCommand request, CancellationToken ct)
    {
        var branchId = await DailyAvailabilityQueries.ActingBranchAsync(db, tenant, request.BranchId, ct);
        var today = await ledger.TodayAsync(ct);

        // The tiles re-open (only those whose today's day is early-closed; §7.7). null
        // product = a branch-wide Reopen; the tile action passes the one product.
        var configs = await db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.BranchId == branchId && a.IsActive
                && (request.ProductId == null || a.ProductId == request.ProductId))
            .OrderBy(a => a.ProductId).ToListAsync(ct);
        var reopened = 0;
        foreach (var config in configs)
        {
            // Five re-read attempts per product, as in Close. A product whose attempts all fail
            // simply does not count toward reopened.
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                // A product that already has an open day has nothing to reopen.
                var hasOpenDay = await db.DailyAvailabilityDays.AsNoTracking().AnyAsync(
                    d => d.ProductId == config.ProductId && d.BranchId == branchId && d.ClosedAt == null, ct);
                // Only today's closed day whose CloseKind is not "Deactivated" qualifies. If
                // several match, the latest OpenedAt wins, so the most recent close is undone. A
                // product that still has an open day is skipped.
                var day = hasOpenDay ? null : await db.DailyAvailabilityDays.AsNoTracking()
                    .Where(d => d.ProductId == config.ProductId && d.BranchId == branchId
                        && d.ClosedAt != null && d.BusinessDate == today && d.CloseKind != "Deactivated")
                    .OrderByDescending(d => d.OpenedAt).FirstOrDefaultAsync(ct);
                if (day is null) break; // not early-closed today — never reopen a past day
                if (await ledger.ReopenDayAsync(day, config, ct: ct)) { reopened++; break; }
                // This clears the tracker after a failed ReopenDayAsync so that the next attempt
                // re-reads the day from the database.
                db.ChangeTracker.Clear(); // concurrency — re-read
            }
        }

        // An EXPLICIT refusal (§7.10), never a silent 0-row success — nothing early-closed
        // today is a refused action.
        if (reopened == 0)
        {
            // The check runs after the loop, so when at least one product reopens, the others are
            // not reported as refusals. It throws only when no product at all reopened, including
            // when there are no matching configs.
            throw new DomainException(
                "DAILY_DAY_NOT_CLOSED", "Today's day is not closed, so there is nothing to reopen.");
        }

        // The returned rows cover every config considered, not only the products that reopened.
        return await DailyAvailabilityQueries.RowsAsync(db, today, branchId,
            configs.Select(c => c.ProductId).ToList(), ct);
    }
}
