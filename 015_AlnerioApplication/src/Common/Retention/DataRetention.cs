using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Import;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Application.Telemetry;
using Alnerio.Domain.Telemetry.Entities;
using Alnerio.Domain.Telemetry.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Retention;

/// <summary>
/// Per-tenant retention windows (settings <c>Retention:*Days</c>) for the tables that grow without
/// bound, and the batched deletions the hosted service performs with them. Time-bounded, not
/// count-bounded. A window of zero or less switches pruning of that table off.
/// </summary>
public static class DataRetention
{
    public const string PrintJobDaysKey = "Retention:PrintJobDays";
    public const string ReadNotificationDaysKey = "Retention:ReadNotificationDays";
    public const string NotificationDaysKey = "Retention:NotificationDays";
    public const string AuditLogDaysKey = "Retention:AuditLogDays";
    public const string DeferredEventDoneDaysKey = "Retention:DeferredEventDoneDays";
    public const string TillWriteKeyDaysKey = "Retention:TillWriteKeyDays";
    public const string ImportDraftDaysKey = "Retention:ImportDraftDays";

    public const int DefaultPrintJobDays = 30;
    public const int DefaultReadNotificationDays = 30;
    public const int DefaultNotificationDays = 90;
    public const int DefaultAuditLogDays = 365;
    public const int DefaultDeferredEventDoneDays = 14;
    public const int DefaultTillWriteKeyDays = 7;
    public const int DefaultImportDraftDays = 30;

    /// <summary>Small batches: one bounded pass must not hold locks or balloon the transaction log.</summary>
    private const int BatchSize = 1000;

    /// <summary>The pause between batches, so a backlog the size of a year is worked off under low load.</summary>
    private static readonly TimeSpan PauseBetweenBatches = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The first four windows are positional. The later three are init properties that default to
    /// their constants, so `Default` carries all seven values.
    /// </summary>
    public sealed record Windows(int PrintJobDays, int ReadNotificationDays, int NotificationDays, int AuditLogDays)
    {
        public static readonly Windows Default =
            new(DefaultPrintJobDays, DefaultReadNotificationDays, DefaultNotificationDays, DefaultAuditLogDays);

        public int DeferredEventDoneDays { get; init; } = DefaultDeferredEventDoneDays;
        public int TillWriteKeyDays { get; init; } = DefaultTillWriteKeyDays;
        public int ImportDraftDays { get; init; } = DefaultImportDraftDays;
    }

    /// <summary>
    /// With a null configuration every key reads as null, so every window takes its default.
    /// </summary>
    public static Windows Resolve(IConfiguration config) => new(
        Days(config?[PrintJobDaysKey], DefaultPrintJobDays),
        Days(config?[ReadNotificationDaysKey], DefaultReadNotificationDays),
        Days(config?[NotificationDaysKey], DefaultNotificationDays),
        Days(config?[AuditLogDaysKey], DefaultAuditLogDays))
    {
        DeferredEventDoneDays = Days(config?[DeferredEventDoneDaysKey], DefaultDeferredEventDoneDays),
        TillWriteKeyDays = Days(config?[TillWriteKeyDaysKey], DefaultTillWriteKeyDays),
        ImportDraftDays = Days(config?[ImportDraftDaysKey], DefaultImportDraftDays),
    };

    /// <summary>
    /// A value that does not parse as an integer, including a missing key, falls back to the
    /// default. A value that parses is used as it stands, so "abc" gives the default but "0" or
    /// "-5" switches that table's pruning off.
    /// </summary>
    private static int Days(string? configured, int fallback)
        => int.TryParse(configured, out var days) ? days : fallback;

    /// <summary>
    /// Bulk-deletes everything past its window for one tenant, in batches. Returns the total number
    /// of rows removed.
    /// <para><b>Print jobs are tenant-scoped on purpose</b> — a tenant who sets a shorter window
    /// prunes only their own rows and can never affect another tenant's.</para>
    /// </summary>
    public static async Task<int> PruneAsync(
        ITenantDbContext db, Guid tenantId, Windows windows, DateTime nowUtc,
        ILogger logger, CancellationToken ct = default)
    {
        int printJobs = 0, notifications = 0, audit = 0, telemetry = 0;

        if (windows.PrintJobDays > 0)
        {
            // The comparison is strict, so a row created exactly at nowUtc minus the window is
            // kept until the next run.
            var cutoff = nowUtc.AddDays(-windows.PrintJobDays);
            printJobs = await DeleteInBatchesAsync(() => db.PrintJobs
                .Where(j => j.TenantId == tenantId && j.CreatedAt < cutoff
                    // Issuance prints are left to FinalizeIssuancesAsync, which stamps the
                    // issuance's final delivery state before it removes their jobs.
                    && j.IssuanceId == null
                    && (j.Status == "Completed" || j.Status == "Failed" || j.Status == "Dead"))
                .OrderBy(j => j.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
            // Issuance jobs are finalised only while the print-job window is enabled, and they use
            // the same cutoff.
            printJobs += await FinalizeIssuancesAsync(db, tenantId, cutoff, logger, ct);
        }
        if (windows.ReadNotificationDays > 0)
        {
            var cutoff = nowUtc.AddDays(-windows.ReadNotificationDays);
            notifications += await DeleteInBatchesAsync(() => db.Notifications
                .Where(n => n.TenantId == tenantId && n.IsRead && n.CreatedAt < cutoff)
                .OrderBy(n => n.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        }
        // This window covers read and unread notifications alike. The read window above is meant
        // to be shorter, so read ones go sooner.
        if (windows.NotificationDays > 0)
        {
            var cutoff = nowUtc.AddDays(-windows.NotificationDays);
            notifications += await DeleteInBatchesAsync(() => db.Notifications
                .Where(n => n.TenantId == tenantId && n.CreatedAt < cutoff)
                .OrderBy(n => n.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        }
        if (windows.AuditLogDays > 0)
        {
            var cutoff = nowUtc.AddDays(-windows.AuditLogDays);
            // The tenant's own rows and the system-wide rows (empty tenant id) share this window.
            audit = await DeleteInBatchesAsync(() => db.AuditLog
                .Where(a => (a.TenantId == tenantId || a.TenantId == Guid.Empty) && a.Timestamp < cutoff)
                .OrderBy(a => a.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        }

        // Telemetry outbox: retention is time-only — events past the flush window's max age,
        // feedback past its longer window.
        var eventCutoff = nowUtc - TelemetryFlushService.EventMaxAge;
        var feedbackCutoff = nowUtc - TelemetryFlushService.FeedbackMaxAge;
        // This delete has no tenant filter and no configurable window. It runs on every call,
        // whatever the tenant's settings.
        telemetry = await DeleteInBatchesAsync(() => db.TelemetryOutbox
            .Where(e => (e.Kind == TelemetryOutboxKind.Event && e.CreatedAt < eventCutoff)
                     || (e.Kind != TelemetryOutboxKind.Event && e.CreatedAt < feedbackCutoff))
            .OrderBy(e => e.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);

        int deferred = 0, keys = 0;
        if (windows.DeferredEventDoneDays > 0)
        {
            var cutoff = nowUtc.AddDays(-windows.DeferredEventDoneDays);
            deferred = await DeleteInBatchesAsync(() => db.DeferredEvents
                .Where(e => e.TenantId == tenantId && e.Status == "Done" && e.CreatedAt < cutoff)
                .OrderBy(e => e.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        }
        if (windows.TillWriteKeyDays > 0)
        {
            var cutoff = nowUtc.AddDays(-windows.TillWriteKeyDays);
            keys = await DeleteInBatchesAsync(() => db.TillWriteKeys
                .Where(k => k.TenantId == tenantId && k.CreatedAt < cutoff)
                .OrderBy(k => k.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        }

        // Daily claim ledgers are kept for one week.
        var claimCutoff = DateOnly.FromDateTime(nowUtc).AddDays(-7);
        // The claim ledger has no tenant filter either. Days strictly before today minus seven are
        // removed, so today and the seven previous days are kept.
        telemetry += await DeleteInBatchesAsync(() => db.TelemetryDailyClaims
            .Where(c => c.Day < claimCutoff)
            .OrderBy(c => c.Day).Take(BatchSize).ExecuteDeleteAsync(ct), ct);

        // Import drafts: stale drafts are abandoned; committed or abandoned drafts past the window
        // are deleted together with their rows and commits.
        int abandons = 0, rows = 0;
        if (windows.ImportDraftDays > 0)
        {
            (abandons, rows) = await PruneImportDraftsAsync(db, tenantId,
                nowUtc.AddDays(-windows.ImportDraftDays), nowUtc, ct);
        }

        // The total counts abandoned drafts even though they are updated, not deleted.
        var total = printJobs + notifications + audit + telemetry + deferred + keys + abandons + rows;
        if (total > 0)
        {
            logger.LogInformation(
                "Data retention for tenant {TenantId}: pruned {PrintJobs} print job(s), {Notifications} notification(s), {Audit} audit row(s), {Telemetry} telemetry outbox row(s), {Deferred} done deferred event(s), {Keys} till write key(s), {Imports} import draft row(s); abandoned {Abandoned} unfinished import(s)",
                tenantId, printJobs, notifications, audit, telemetry, deferred, keys, rows, abandons);
        }
        return total;
    }

    /// <summary>
    /// Import-draft lifecycle: draft → abandoned once untouched past the cutoff → deleted, with its
    /// rows and commits, once committed or abandoned past the same cutoff.
    /// </summary>
    private static async Task<(int abandoned, int rowsRemoved)> PruneImportDraftsAsync(
        ITenantDbContext db, Guid tenantId, DateTime cutoff, DateTime nowUtc, CancellationToken ct)
    {
        // Abandoning sets UpdatedAt to now, so a draft abandoned here does not match the delete
        // filters below in the same pass. It is deleted only after it sits untouched for one more
        // full window. The Revision bump lets writers holding the old revision detect the change.
        var abandoned = await db.ImportDrafts
            .Where(d => d.TenantId == tenantId && d.Status == "Draft" && d.UpdatedAt < cutoff)
            .ExecuteUpdateAsync(u => u
                .SetProperty(d => d.Status, "Abandoned")
                .SetProperty(d => d.Revision, d => d.Revision + 1)
                .SetProperty(d => d.UpdatedAt, nowUtc), ct);

        // Child rows first, then the drafts themselves.
        var finished = db.ImportDrafts.Where(d => d.TenantId == tenantId
            && d.UpdatedAt < cutoff
            && (d.Status == "Committed" || d.Status == "Abandoned"))
            .Select(d => d.Id);
        var rows = await DeleteInBatchesAsync(() => db.ImportDraftRows
            .Where(r => finished.Contains(r.DraftId))
            .OrderBy(r => r.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        var commits = await DeleteInBatchesAsync(() => db.ImportDraftCommits
            .Where(c => finished.Contains(c.DraftId))
            .OrderBy(c => c.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);
        // Drafts are deleted last, after their rows and commits, so no child row is left pointing
        // at a deleted draft.
        var deleted = await DeleteInBatchesAsync(() => db.ImportDrafts
            .Where(d => d.TenantId == tenantId
                && d.UpdatedAt < cutoff
                && (d.Status == "Committed" || d.Status == "Abandoned"))
            .OrderBy(d => d.Id).Take(BatchSize).ExecuteDeleteAsync(ct), ct);

        // This count mixes import rows, commits and drafts into one figure, which the caller logs
        // as import draft rows.
        return (abandoned, rows + commits + deleted);
    }

    /// <summary>
    /// Print jobs of a tracked issuance are not pruned on the print-job window. Once none of an
    /// issuance's jobs is newer than the cutoff or still pending, the issuance's delivery state and
    /// jobs-derived counts are stamped and its jobs are deleted, in one transaction per issuance.
    /// Returns the number of jobs deleted.
    /// </summary>
    public static async Task<int> FinalizeIssuancesAsync(
        ITenantDbContext db, Guid tenantId, DateTime cutoff, ILogger logger, CancellationToken ct)
    {
        // An issuance is blocked if any of its jobs was created on or after the cutoff, or is
        // neither superseded nor in a terminal status. A superseded job that is still pending does
        // not block.
        var blocked = db.PrintJobs.Where(j => j.IssuanceId != null
            && (j.CreatedAt >= cutoff
                || (j.SupersededAt == null
                    && j.Status != "Completed" && j.Status != "Failed" && j.Status != "Dead")))
            .Select(j => j.IssuanceId);
        // At most 200 issuances are handled per call, and the rest wait for a later pulse. The
        // query is untracked because it only reads ids.
        var due = await db.PrintJobs.AsNoTracking()
            .Where(j => j.TenantId == tenantId && j.IssuanceId != null && j.CreatedAt < cutoff
                && !blocked.Contains(j.IssuanceId))
            .Select(j => j.IssuanceId!.Value).Distinct().Take(200).ToListAsync(ct);

        var pruned = 0;
        foreach (var issuanceId in due)
        {
            // There is one transaction per issuance, so the final stamp and the deletion of its
            // jobs commit or roll back together.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            var stamp = await db.ReceiptIssuances.AsNoTracking()
                .Where(i => i.Id == issuanceId).Select(i => new { i.StateVersion, i.DeliveryState })
                .FirstOrDefaultAsync(ct);
            // When the issuance row is missing, the transaction is disposed without a commit and
            // that issuance's jobs are left in place.
            if (stamp is null)
            {
                continue;
            }

            var jobs = await db.PrintJobs.AsNoTracking()
                .Where(j => j.IssuanceId == issuanceId)
                .Select(j => new DeliveryJob(j.Status, j.DeliveryUncertain, j.SupersededAt))
                .ToListAsync(ct);

            // A sticky state is kept as-is; otherwise the surviving jobs decide.
            var final = ReceiptDeliveryStates.IsSticky(stamp.DeliveryState)
                ? stamp.DeliveryState
                : IssuanceDelivery.StateOf(jobs) ?? stamp.DeliveryState;
            // Superseded jobs are counted only as superseded, never as completed or failed.
            var completed = jobs.Count(j => j.SupersededAt == null && j.Status == "Completed");
            var failed = jobs.Count(j => j.SupersededAt == null && (j.Status == "Failed" || j.Status == "Dead"));
            var superseded = jobs.Count(j => j.SupersededAt != null);
            var version = stamp.StateVersion;
            // The finalisation time comes from the clock, not from the caller's nowUtc.
            var now = DateTime.UtcNow;

            // The update applies only if StateVersion still matches the value read above. This
            // means a concurrent change to the issuance makes it affect zero rows instead of
            // overwriting that change.
            var stamped = await db.ReceiptIssuances.Where(i => i.Id == issuanceId && i.StateVersion == version)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(i => i.DeliveryState, final)
                    .SetProperty(i => i.DeliveryFinalizedAt, now)
                    // Jobs-derived totals, frozen with the final state.
                    .SetProperty(i => i.FinalJobsCompleted, completed)
                    .SetProperty(i => i.FinalJobsFailed, failed)
                    .SetProperty(i => i.FinalJobsSuperseded, superseded)
                    .SetProperty(i => i.StateVersion, i => i.StateVersion + 1), ct);
            // No jobs are deleted when the stamp was not written, so the counts are never frozen
            // from a stale read.
            if (stamped == 0)
            {
                continue; // lost a race; next tick recomputes
            }

            // Every job of the issuance is deleted, including those that are superseded or newer.
            // This is reachable only because the blocked check found none newer than the cutoff.
            pruned += await db.PrintJobs.Where(j => j.IssuanceId == issuanceId).ExecuteDeleteAsync(ct);

            await tx.CommitAsync(ct);
        }
        if (pruned > 0)
        {
            logger.LogInformation(
                "Data retention for tenant {TenantId}: finalised {Issuances} receipt issuance(s), pruned {Jobs} of their jobs",
                tenantId, due.Count, pruned);
        }
        return pruned;
    }

    /// <summary>
    /// Runs <paramref name="deleteBatch"/> until a pass removes fewer rows than <see cref="BatchSize"/>,
    /// pausing between full batches. Bounded per call — the next pulse continues the backlog.
    /// </summary>
    private static async Task<int> DeleteInBatchesAsync(Func<Task<int>> deleteBatch, CancellationToken ct)
    {
        var total = 0;
        int deleted;
        do
        {
            deleted = await deleteBatch();
            total += deleted;
            // The pause only follows a full batch. If cancellation arrives during the delay,
            // Task.Delay throws and the count collected so far is not returned.
            if (deleted == BatchSize) await Task.Delay(PauseBetweenBatches, ct);
        } while (deleted == BatchSize && !ct.IsCancellationRequested);
        return total;
    }
}
