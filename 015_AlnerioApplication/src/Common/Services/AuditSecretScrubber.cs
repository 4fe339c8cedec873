using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Services;

/// <summary>
/// Redacts <i>credential-bearing</i> audit payloads at rest.
///
/// <para>
/// The sweep walks the audit log in id order, in batches, and rewrites every
/// payload that still carries a secret. Progress is recorded per tenant after
/// each batch, so an interrupted run resumes from the lowest recorded watermark.
/// Once the log is exhausted every pending tenant is marked as having applied
/// <see cref="BackfillKey"/>.
/// </para>
///
/// <para>
/// <b>Upgrade and runtime call the same <see cref="RunAsync">RunAsync</see>.</b>
/// The only knobs between them are <see cref="Options"/>.
/// </para>
/// </summary>
public static class AuditSecretScrubber
{
    public const string BackfillKey = "audit.redact-secrets-v1";

    public const int DefaultBatchSize = 500;

    /// <summary>
    /// Runs the sweep. Returns null when no tenant is pending, otherwise the
    /// number of audit rows that were redacted.
    /// </summary>
    public static async Task<int?> RunAsync(
        ITenantDbContext db, ILogger logger, Options? options = null, CancellationToken ct = default)
    {
        options ??= new Options();

        var pending = await PendingAsync(db, ct);
        if (pending.Count == 0) return null;

        // Resume from the lowest watermark any pending tenant recorded.
        var after = pending.Min(t => t.BackfillProgress(BackfillKey).GetValueOrDefault());
        if (after > 0)
            logger.LogInformation("AuditSecretScrubber: resuming after audit row {After} (D872)", after);

        var started = options.Clock.GetTimestamp();
        var rewritten = 0;
        var batches = 0;

        while (true)
        {
            // Copied into a local so the query captures this batch's value, not the variable that
            // is reassigned after the batch.
            var from = after;
            var batch = (await db.AuditLog.AsNoTracking()
                    .Where(a => a.Id > from)
                    .OrderBy(a => a.Id)
                    .Take(options.BatchSize)
                    .Select(a => new { a.Id, a.Payload })
                    .ToListAsync(ct))
                .Select(a => (a.Id, a.Payload))
                .ToList();
            // An empty batch is the only way out of the loop; a BatchSize of zero or less would
            // take nothing and end the sweep at once.
            if (batch.Count == 0) break;

            foreach (var (id, payload) in batch)
            {
                // Null means the payload carries no secret, so the row is left untouched and not
                // counted.
                var redacted = AuditSensitivity.RedactStoredPayload(payload);
                if (redacted is null) continue;

                // Each row is updated directly in the database, bypassing the change tracker, so
                // the batch never builds up tracked entities.
                await db.AuditLog
                    .Where(a => a.Id == id)
                    .ExecuteUpdateAsync(u => u.SetProperty(a => a.Payload, redacted), ct);
                rewritten++;
            }

            // The watermark is the highest id in the batch, because the query orders by id; the
            // next batch starts strictly above it.
            after = batch[^1].Id;
            batches++;
            // Progress is saved only after every row in the batch is rewritten, so a crash
            // mid-batch repeats that batch instead of skipping rows.
            await SaveProgressAsync(db, after, ct);

            if (options.AfterBatch is not null)
                await options.AfterBatch(after);

            if (options.Pause > TimeSpan.Zero)
                await Task.Delay(options.Pause, options.Clock, ct);
        }

        // Clearing first makes the tracked reload reflect the stored progress rather than any
        // stale entities.
        db.ChangeTracker.Clear();
        foreach (var t in await PendingAsync(db, ct, tracked: true))
        {
            // Progress is dropped and the key marked applied in the same save, so a tenant is
            // never left both applied and mid-sweep.
            t.ClearBackfillProgress(BackfillKey);
            t.MarkBackfillApplied(BackfillKey);
        }
        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "AuditSecretScrubber: completed — {Rewritten} audit rows redacted, {Batches} batches, {Seconds:F1} s (D731/D872)",
            rewritten, batches, options.Clock.GetElapsedTime(started).TotalSeconds);
        return rewritten;
    }

    /// <summary>The upgrade path: the same sweep, without pausing between batches.</summary>
    public static Task<int?> UpgradeAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct = default)
        => RunAsync(db, logger, new Options { Pause = TimeSpan.Zero }, ct);

    /// <summary>True once no tenant is left without the backfill applied.</summary>
    public static async Task<bool> IsCompleteAsync(ITenantDbContext db, CancellationToken ct = default)
        => (await PendingAsync(db, ct, false)).Count == 0;

    private static async Task<List<TenantMetadata>> PendingAsync(
        ITenantDbContext db, CancellationToken ct, bool tracked = false)
    {
        IQueryable<TenantMetadata> query = tracked
            ? db.TenantMetadata
            : db.TenantMetadata.AsNoTracking();
        // The applied check runs in memory after loading all tenants, so it does not need to
        // translate to SQL.
        return (await query.ToListAsync(ct))
            .Where(t => !t.HasAppliedBackfill(BackfillKey))
            .ToList();
    }

    /// <summary>
    /// Records the watermark a committed batch reached on every pending tenant.
    /// </summary>
    private static async Task SaveProgressAsync(
        ITenantDbContext db, long after, CancellationToken ct)
    {
        // Clears before the reload and again after the save, so tenant entities are never carried
        // from one batch into the next.
        db.ChangeTracker.Clear();
        var tenants = await PendingAsync(db, ct, tracked: true);
        foreach (var t in tenants) t.RecordBackfillProgress(BackfillKey, after);
        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
    }

    /// <summary>
    /// The behavioural knobs, and ONLY them. <see cref="AfterBatch"/> is a test
    /// seam and stays null in production.
    /// </summary>
    public sealed record Options
    {
        /// <summary>
        /// Audit rows per batch.
        /// </summary>
        public int BatchSize { get; init; } = DefaultBatchSize;

        /// <summary>
        /// How long to yield between batches. <see cref="TimeSpan.Zero"/> (as the
        /// upgrade uses) skips the pause.
        /// </summary>
        public TimeSpan Pause { get; init; } = DefaultPause;

        /// <summary>
        /// The clock used for pausing and timing; <see cref="TimeProvider.System"/>
        /// by default.
        /// </summary>
        public TimeProvider Clock { get; init; } = TimeProvider.System;

        /// <summary>
        /// Invoked after each batch COMMITS, with the watermark it reached.
        /// </summary>
        public Func<long, Task>? AfterBatch { get; init; }
    }

    /// <summary>
    /// The default pause between batches.
    /// </summary>
    public static readonly TimeSpan DefaultPause = TimeSpan.FromMilliseconds(20);
}
