using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// Close the business day early (DES-shared §4.2(e), §4.3, §7.8) — the branch's single Close
/// Day action: close every tracked product that is still open today, writing off each one's
/// leftover. Reuses <see cref="DailyAvailabilityLedger.CloseDayAsync"/> unchanged — the SAME
/// code path as the scheduled sweep (§4.8); the early and the scheduled close are identical
/// (§7.8). Idempotent end-state: re-running it touches only what is still open.
/// </summary>
public sealed record CloseAvailabilityDayCommand(Guid? BranchId = null)
    : IRequest<List<DailyAvailabilityRowDto>>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    // Dedicated activity permission (§4.3) — NOT pos:close_shift.
    string IRequirePermission.RequiredPermission => "pos:daily_quantities";
    /// <summary>
    /// The feature gate sits beside the permission, so a branch without DailyAvailability is
    /// refused even when the user holds pos:daily_quantities.
    /// </summary>
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}

public sealed class CloseAvailabilityDayCommandHandler(
    ITenantDbContext db, ICurrentTenantService tenant, DailyAvailabilityLedger ledger)
    : IRequestHandler<CloseAvailabilityDayCommand, List<DailyAvailabilityRowDto>>
{
    public async Task<List<DailyAvailabilityRowDto>> Handle(
        CloseAvailabilityDayCommand request, CancellationToken ct)
    {
        // The acting branch is explicit (§7.1) — one action, one branch, not a sweep.
        var branchId = await DailyAvailabilityQueries.ActingBranchAsync(db, tenant, request.BranchId, ct);
        var today = await ledger.TodayAsync(ct);

        // Every active config in the branch — the write-off need not be opened by anyone
        // today to be closed (§4.8).
        var configs = await db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.BranchId == branchId && a.IsActive)
            .OrderBy(a => a.ProductId).ToListAsync(ct);
        foreach (var config in configs)
        {
            // Up to five tries per product. When CloseDayAsync returns false the day is re-read
            // and the close tried again; after the fifth failure the product is left open and the
            // loop moves on.
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                var day = await db.DailyAvailabilityDays.AsNoTracking().FirstOrDefaultAsync(
                    d => d.ProductId == config.ProductId && d.BranchId == branchId && d.ClosedAt == null, ct);
                // A null result means there is no open day. A day dated after today is skipped so
                // that no future leftover is written off.
                if (day is null || day.BusinessDate > today) break; // unopened since boot, or a
                // future day (never write off leftover that is not yet reality)
                if (await ledger.CloseDayAsync(day, config, ct: ct)) break;
                // Clearing the tracker drops stale tracked entities, so the next attempt reads
                // fresh state rather than cached copies.
                db.ChangeTracker.Clear();
            }
        }

        // The rows cover every active config, including products left open, so the caller sees the
        // result for the whole branch.
        return await DailyAvailabilityQueries.RowsAsync(db, ledger, branchId,
            configs.Select(c => c.ProductId).ToList(), ct);
    }
}
