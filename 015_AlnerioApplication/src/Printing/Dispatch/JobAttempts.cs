using Alnerio.Application.Common.Interfaces;

using Alnerio.Domain.Printing.Entities;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// The single state machine for job attempts (document 10 §2.5a). Every handoff,
/// success, busy reset, and reconciliation pass goes through here so the lease rules
/// live in one place.
/// </summary>
public static class JobAttempts
{
    /// <summary>
    /// Leases the job to the agent: increments AttemptCount, stamps AttemptedAt (first
    /// attempt only), sets InFlightSince and a fresh AttemptToken, and reports whether
    /// this handoff carries the drawer kick. The kick rides only in the first lease IF
    /// the kick has never been sent AND the job has not been moved ($15.9 — a kick is a
    /// side effect at the printer, and after a move the destination's AgentCanOpenDrawer
    /// policy must govern). A fresh JobAttempt(id, token, wantKick, AttemptedAt,
    /// DrawerKickSentAt) with the pre-update values lets a busy reset restore them.
    /// Returns null when another agent holds the job.
    /// </summary>
    public static async Task<JobAttempt?> HandOffAsync(ITenantDbContext db, PrintJob job, bool wantKick, DateTime now, CancellationToken ct)
    {
        // A fresh token per lease lets every later transition match only this attempt. Stale
        // callers holding an older token update nothing.
        Guid token = Guid.NewGuid();
        Guid id = job.Id;
        Guid printerId = job.PrinterId;
        // A lease is granted only when no lease is held, delivery is not uncertain and the job
        // still targets the same printer. A second caller racing on the same row matches zero rows
        // and gets null.
        var query = db.PrintJobs.Where(j =>
            j.Id == id && (j.Status == "Queued" || j.Status == "Sent")
            && j.SupersededAt == null && j.InFlightSince == null && !j.DeliveryUncertain
            && j.PrinterId == printerId);

        // Only the kick branch adds the "never kicked, never moved" conditions. If either fails,
        // no row matches and the retry below runs without the kick.
        int n = wantKick
            ? await query.Where(j => j.DrawerKickSentAt == null && j.MovedFromPrinterId == null).ExecuteUpdateAsync(s => s
                .SetProperty(j => j.InFlightSince, now)
                .SetProperty(j => j.AttemptToken, token)
                .SetProperty(j => j.AttemptCount, j => j.AttemptCount + 1)
                .SetProperty(j => j.AttemptedAt, j => j.AttemptedAt ?? now)
                .SetProperty(j => j.DrawerKickSentAt, now), ct)
            : await query.ExecuteUpdateAsync(s => s
                .SetProperty(j => j.InFlightSince, now)
                .SetProperty(j => j.AttemptToken, token)
                .SetProperty(j => j.AttemptCount, j => j.AttemptCount + 1)
                .SetProperty(j => j.AttemptedAt, j => j.AttemptedAt ?? now), ct);

        // If the kick win raced the lease away, the LEASE itself can still be ours
        // (the two wins are independent conditions in one UPDATE): retry without the
        // kick so the print still happens rather than bouncing the agent off a 409.
        if (n == 0 && wantKick)
            return await HandOffAsync(db, job, wantKick: false, now, ct);

        // The returned previous AttemptedAt and DrawerKickSentAt come from the tracked entity,
        // which ExecuteUpdateAsync does not refresh, so they hold the values from before this
        // lease. BusyAsync writes them back.
        return n == 0 ? null : new JobAttempt(id, token, wantKick, job.AttemptedAt, job.DrawerKickSentAt);
    }

    /// <summary>
    /// The job's print succeeded. If a redispatch superseded it in the meantime, the normal
    /// transition is refused and the success is recorded as the printer's answer instead
    /// (document 10 §1.4 point 10, $16.2): the known duplicate becomes visible gap
    /// evidence rather than a silent coincidence. Returns whether the normal transition
    /// applied.
    /// </summary>
    public static async Task<bool> SucceededAsync(ITenantDbContext db, JobAttempt a, DateTime now, CancellationToken ct)
    {
        // The token, the SupersededAt check and the status check must all hold. A superseded,
        // already completed or re-leased job falls through to the late-success record.
        int n = await db.PrintJobs
            .Where(j => j.Id == a.JobId && j.AttemptToken == a.Token && j.SupersededAt == null
                        && (j.Status == "Queued" || j.Status == "Sent"))
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, "Completed")
                .SetProperty(j => j.CompletedAt, now)
                .SetProperty(j => j.InFlightSince, (DateTime?)null)
                .SetProperty(j => j.DeliveryUncertain, false), ct);

        // Exactly one row means this attempt's lease completed the job.
        if (n == 1)
            return true;

        // Runs whenever the normal transition matched nothing, whatever the token. The
        // LateSuccessAt == null filter keeps the first late success and never overwrites it.
        await db.PrintJobs.Where(j => j.Id == a.JobId && j.LateSuccessAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.LateSuccessAt, now), ct);
        return false;
    }

    /// <summary>
    /// The printer reported busy (HTTP 409): the lease was certainly not consumed, so
    /// UNLIKE an uncertain outcome, AttemptCount decrements again so exhaustion counts
    /// only real attempts (the lease win added one; "busy" laddering exhaustion would
    /// be a bug, not a feature). AttemptedAt and DrawerKickSentAt go back to their
    /// values from before the lease.
    /// </summary>
    public static Task<int> BusyAsync(ITenantDbContext db, JobAttempt a, CancellationToken ct) =>
        db.PrintJobs
            .Where(j => j.Id == a.JobId && j.AttemptToken == a.Token)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.InFlightSince, (DateTime?)null)
                .SetProperty(j => j.AttemptedAt, a.PreviousAttemptedAt)
                .SetProperty(j => j.DrawerKickSentAt, a.PreviousKickSentAt)
                .SetProperty(j => j.AttemptCount, j => j.AttemptCount - 1), ct);

    /// <summary>
    /// The print ran, outcome unknown: delivery is frozen uncertain until a real result
    /// confirms or clears it (document 10 §2.5a), and the lease is released so
    /// reconciliation does not wait a second timeout.
    /// </summary>
    public static Task<int> UncertainAsync(ITenantDbContext db, JobAttempt a, string message, CancellationToken ct)
    {
        // The message is capped at the 2000-char column length.
        if (message.Length > 2000)
            message = message[..2000];
        // The filter matches on token only, so an uncertain report still applies after the lease
        // was reconciled. The DeliveryUncertain flag also blocks HandOffAsync until something
        // clears it.
        return db.PrintJobs
            .Where(j => j.Id == a.JobId && j.AttemptToken == a.Token)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.InFlightSince, (DateTime?)null)
                .SetProperty(j => j.DeliveryUncertain, true)
                .SetProperty(j => j.ErrorMessage, message), ct);
    }

    /// <summary>
    /// The print definitely did not run: clear the lease and the uncertainty flag.
    /// Returns whether the lease was still held.
    /// </summary>
    public static async Task<bool> EndAttemptAsync(ITenantDbContext db, JobAttempt a, CancellationToken ct)
    {
        // Returns false when the token no longer matches, for example after reconciliation
        // released the lease or a newer attempt took it.
        int n = await db.PrintJobs
            .Where(j => j.Id == a.JobId && j.AttemptToken == a.Token)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.InFlightSince, (DateTime?)null)
                .SetProperty(j => j.DeliveryUncertain, false), ct);
        return n == 1;
    }

    /// <summary>
    /// The 60 s reconciliation pass (document 10 §2.5a): any job still in flight whose
    /// lease is old enough that the agent cannot still be working on it (well past the
    /// host call timeout) is certainly uncertain and is marked so. Returns the
    /// issuance ids it blocked. The scan is CAPPED at one small batch per pass.
    /// </summary>
    public static async Task<List<Guid>> ReconcileAsync(
        ITenantDbContext db, TimeSpan hostCallTimeout, DateTime now, CancellationToken ct)
    {
        // The extra 5 s margin covers a call that is just finishing. With a 30 s host call
        // timeout, only leases older than now minus 35 s count as stale.
        DateTime cutoff = now - hostCallTimeout - TimeSpan.FromSeconds(5);
        // Take(100) bounds the work per pass. Any remaining stale jobs are picked up by later
        // passes, and order is unspecified.
        var stale = await db.PrintJobs.AsNoTracking()
            .Where(j => j.InFlightSince != null && j.InFlightSince < cutoff)
            .Select(j => new { j.Id, j.AttemptToken, j.InFlightSince, j.IssuanceId })
            .Take(100)
            .ToListAsync(ct);

        // Only jobs actually marked here count as affected issuances.
        var blockedIssuances = new List<Guid>();
        // Each job gets its own conditional update rather than one bulk update, so every match can
        // be counted individually.
        foreach (var j in stale)
        {
            // The write only applies to the lease exactly as scanned (same token and
            // InFlightSince): a completion or a new lease between the scan and this
            // update turns it into a no-op.
            int n = await db.PrintJobs
                .Where(x => x.Id == j.Id && x.AttemptToken == j.AttemptToken
                            && x.InFlightSince == j.InFlightSince)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.InFlightSince, (DateTime?)null)
                    .SetProperty(x => x.DeliveryUncertain, true)
                    .SetProperty(x => x.ErrorMessage,
                        PrintJobErrorCodes.With("MAY_HAVE_PRINTED", "LOST_ANSWER")), ct);
            // A job without an IssuanceId is still marked uncertain but is not reported. An
            // issuance appears once per marked job, so duplicates are possible when several of its
            // jobs go stale.
            if (n == 1 && j.IssuanceId is { } issuanceId)
                blockedIssuances.Add(issuanceId);
        }

        // The list is empty when nothing was stale or every update lost its race.
        return blockedIssuances;
    }
}
