namespace Alnerio.Application.Shifts;

using System.Linq;
using Common.Interfaces;
using Domain.Shifts.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// One-time startup upgrade: every shift that was CLOSED before ZReportSnapshot existed
/// gets its Z-report frozen now, computed by the legacy calculation.
/// Idempotent: only ZReportSnapshot == null & Closed are touched, so it runs once per legacy shift.
/// </summary>
public static class ZReportSnapshotUpgrader
{
    public static async Task UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // CashMovements are loaded eagerly because the legacy calculation reads them from each
        // shift; without the Include they would come back empty.
        var shifts = await db.Shifts
            .Include(s => s.CashMovements)
            .Where(s => s.Status == "Closed" && s.ZReportSnapshot == null)
            .ToListAsync(ct);

        // Nothing to freeze means no save and no log line.
        if (shifts.Count == 0) return;

        foreach (var shift in shifts)
        {
            var d = await ZReportCalculator.ComputeLegacyAsync(db, shift, ct);
            shift.RecordZReport(ZReportCalculator.WriteSnapshot(d));
        }

        // One save for all shifts, after every report is computed, so a failed computation leaves
        // none of them frozen.
        await db.SaveChangesAsync(ct);
        logger.LogInformation(
            "ZReportSnapshotUpgrader: froze the Z-report of {Count} shift(s) closed before snapshots existed", shifts.Count);
    }
}
