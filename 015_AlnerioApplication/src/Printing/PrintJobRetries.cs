using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing;

/// <summary>
/// Durable state transitions for PrintJobs that already exist, each applied
/// with <c>ExecuteUpdateAsync</c>.
/// </summary>
public static class PrintJobRetries
{
    public const int MaxRetries = 3;

    /// <summary>
    /// Boot/maintenance sweep: flip every non-terminal job that has already
    /// exhausted its retry budget to <c>Dead</c> in one statement, so Dead
    /// means the same thing whether the budget ran out during normal
    /// dispatch or was merely found to be exhausted at startup. Returns the
    /// number of rows updated.
    /// </summary>
    public static Task<int> DeadLetterExhaustedAsync(ITenantDbContext db, CancellationToken ct) =>
        db.PrintJobs
          .Where(j => (j.Status == "Queued" || j.Status == "Sent") && j.RetryCount >= MaxRetries)
          .ExecuteUpdateAsync(s => s
              .SetProperty(j => j.Status, "Dead")
              .SetProperty(j => j.ErrorMessage,
                  PrintJobErrorCodes.With("RETRIES_EXCEEDED", MaxRetries)), ct);

    /// <summary>
    /// Mark a job Completed — ONLY if it hasn't been superseded. Used by the
    /// agent orphan-sweep to resolve a delivery we couldn't confirm (the worker
    /// died mid-send). The <c>SupersededAt == null</c> guard means if the job
    /// was already cancelled/retried, this is a no-op, so an orphan-completion
    /// can never resurrect or overwrite a newer decision. Returns rows updated
    /// (0 or 1). Also clears the ghost state — idempotent if nothing's stuck.
    /// </summary>
    public static Task<int> MarkCompletedLateAsync(ITenantDbContext db, Guid jobId, CancellationToken ct) =>
        db.PrintJobs
          .Where(j => j.Id == jobId && j.SupersededAt == null && (j.Status == "Queued" || j.Status == "Sent"))
          .ExecuteUpdateAsync(s => s
              .SetProperty(j => j.Status, "Completed")
              .SetProperty(j => j.CompletedAt, DateTime.UtcNow)
              .SetProperty(j => j.InFlightSince, (DateTime?)null)
              .SetProperty(j => j.DeliveryUncertain, false), ct);

    /// <summary>
    /// Mark a job Failed (and back to <c>Queued</c>) — ONLY if it hasn't been
    /// superseded. Counterpart to <see cref="MarkCompletedLateAsync"/>: the
    /// agent sweep uses it to resolve a stuck held delivery as a normal failure
    /// (folding into the ordinary retry budget, <c>Dead</c> at exhaustion), and
    /// the worker's broker-lost recovery uses it when a printer publish fails
    /// mid-offline. The same <c>SupersededAt == null</c> guard means a late
    /// failure can never resurrect, overwrite, or retry-duplicate a job that's
    /// already been cancelled/retried — the newer decision wins.
    /// </summary>
    public static async Task<int> MarkFailedLateAsync(ITenantDbContext db, Guid jobId, string error, CancellationToken ct,
        Guid? attemptToken = null)
    {
        // Read the current retry count first so the next count and status can be computed; the
        // update below repeats the same filter, so a row that changed in between is left alone and
        // 0 is returned.
        var current = await db.PrintJobs.AsNoTracking()
            .Where(j => j.Id == jobId
                && j.SupersededAt == null
                && (j.AttemptToken == null || j.AttemptToken == attemptToken)
                && (j.Status == "Queued" || j.Status == "Sent"))
            .Select(j => new { j.RetryCount })
            .FirstOrDefaultAsync(ct);
        // No matching row means the job is superseded, owned by another attempt token or already
        // terminal, so nothing is recorded.
        if (current is null)
            return 0;

        // With MaxRetries 3, a job at RetryCount 2 becomes 3 and goes Dead; at 1 it becomes 2 and
        // is queued again.
        var retry = current.RetryCount + 1;
        var status = retry >= MaxRetries ? "Dead" : "Queued";
        // Error text is cut to the first 2000 characters; null passes through and clears the
        // stored message.
        if (error is not null && error.Length > 2000) error = error[..2000];
        // Writes only if the guard still holds, so two concurrent late failures cannot both count
        // against the budget from the same read.
        return await db.PrintJobs
            .Where(j => j.Id == jobId
                && j.SupersededAt == null
                && (j.AttemptToken == null || j.AttemptToken == attemptToken)
                && (j.Status == "Queued" || j.Status == "Sent"))
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.DeliveryUncertain, false)
                .SetProperty(j => j.Status, status)
                .SetProperty(j => j.RetryCount, retry)
                .SetProperty(j => j.ErrorMessage, error), ct);
    }

    /// <summary>
    /// Unconditional failure record: the caller supplies the retry count it read, the row is
    /// matched by id alone, and the resulting status is returned.
    /// </summary>
    public static async Task<string> MarkFailedAsync(
        ITenantDbContext db,
        Guid jobId,
        int currentRetryCount,
        string errorMessage,
        CancellationToken ct)
    {
        // Same threshold as the late path: a count reaching MaxRetries makes the job Dead instead
        // of Queued.
        var newRetryCount = currentRetryCount + 1;
        var status = newRetryCount >= MaxRetries ? "Dead" : "Queued";

        if (errorMessage is not null && errorMessage.Length > 2000)
            errorMessage = errorMessage[..2000];

        // No status or supersession guard here, so this overwrites whatever state the job is in.
        await db.PrintJobs
            .Where(j => j.Id == jobId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, status)
                .SetProperty(j => j.ErrorMessage, errorMessage)
                .SetProperty(j => j.RetryCount, newRetryCount), ct);

        return status;
    }
}
