namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// Runs prints on the server's own printer with a deadline, and keeps a hung
/// driver from being sent a second job or from printing a job twice.
/// </summary>
/// <remarks>
/// A print that misses its deadline is left running. The printer counts as stuck
/// until that print ends, and its outcome is kept for the next attempt at the same
/// job to claim. This is process-local, so a restart clears it.
/// </remarks>
public sealed class EmbeddedPrintGuard
{
    // How long an unclaimed late verdict is kept.
    private static readonly TimeSpan RememberFor = TimeSpan.FromHours(1);

    private readonly Func<Guid, Task>? _onLatePrinted;
    private readonly Func<Guid, string?, Task>? _onLateFailed;
    private readonly object _lock = new();

    // printer → drivers still running.
    private readonly Dictionary<Guid, int> _stuck = new();
    // job id → when the hung print finally finished, by whether the receipt is out.
    private readonly Dictionary<Guid, DateTime> _printedLate = new();
    private readonly Dictionary<Guid, (DateTime At, string? Error)> _failedLate = new();

    /// <summary>
    /// The callbacks are invoked when a print that missed its deadline finally
    /// ends: <paramref name="onLatePrinted"/> when it printed, <paramref name="onLateFailed"/>
    /// with the error when it did not.
    /// </summary>
    public EmbeddedPrintGuard(
        Func<Guid, Task>? onLatePrinted = null,
        Func<Guid, string?, Task>? onLateFailed = null)
    {
        _onLatePrinted = onLatePrinted;
        _onLateFailed = onLateFailed;
    }

    /// <summary>True while a hung driver is still running on this printer's thread.</summary>
    public bool IsStuck(Guid printerId)
    {
        lock (_lock) return _stuck.ContainsKey(printerId);
    }

    /// <summary>
    /// Runs the print with a deadline. A late verdict already recorded for the job is
    /// returned instead; a printer still busy with an earlier print is refused with
    /// <c>HOST_BUSY</c>. A print that misses the deadline is left running and reported
    /// as <c>HOST_TIMEOUT</c>.
    /// </summary>
    public async Task<(Alnerio.Printing.Core.Models.PrintResult Verdict, string? ErrorCode)>
        RunAsync(Guid printerId, Guid jobId,
            Func<Task<Alnerio.Printing.Core.Models.PrintResult>> print,
            TimeSpan timeout, CancellationToken ct, bool deferLateFailure = false)
    {
        lock (_lock)
        {
            // Prune runs only here under the lock, so verdicts older than an hour are dropped
            // lazily on the next print; TryTakeLateVerdict can still return a stale one.
            Prune();
            // A late verdict is claimed once: Remove both returns and clears it, so a second
            // attempt for the same job prints again.
            if (_printedLate.Remove(jobId))
            {
                return (new Alnerio.Printing.Core.Models.PrintResult(true), null);
            }
            if (_failedLate.Remove(jobId, out var failed))
            {
                return (new Alnerio.Printing.Core.Models.PrintResult(false, failed.Error
                    ?? "The server's printer failed this job after its deadline."), null);
            }
            // Checked after the late verdicts so a retry of the hung job itself gets its outcome
            // instead of HOST_BUSY once the driver has ended.
            if (_stuck.ContainsKey(printerId))
            {
                return (new Alnerio.Printing.Core.Models.PrintResult(
                        false, "The server's printer is still finishing an earlier job; nothing was sent to it."),
                    "HOST_BUSY");
            }
        }
        // The print itself is never cancelled; only the wait for it is.
        var work = Task.Run(print, CancellationToken.None);
        try
        {
            var verdict = await work.WaitAsync(timeout, ct);
            // A HOST_BUSY reported by the print itself is passed up as the error code so callers
            // treat it like a refusal here.
            return (verdict, verdict.ErrorCode == "HOST_BUSY" ? "HOST_BUSY" : null);
        }
        catch (TimeoutException)
        {
            // Deadline or cancellation ends only the wait; a cancellation via ct propagates
            // without marking the printer stuck.
            MarkStuck(printerId, jobId, work, deferLateFailure);
            return (new Alnerio.Printing.Core.Models.PrintResult(
                    false, $"The server's printer did not finish within {timeout.TotalSeconds:0.##} s; a retry will not print it twice."),
                "HOST_TIMEOUT");
        }
    }

    private void MarkStuck(Guid printerId, Guid jobId, Task<Alnerio.Printing.Core.Models.PrintResult> work,
                           bool deferLateFailure)
    {
        lock (_lock)
        {
            // A counter rather than a flag: two prints can time out on the same printer only if
            // the first one ended between checks, and each late finish must release just its own
            // count.
            _stuck[printerId] = _stuck.TryGetValue(printerId, out var n) ? n + 1 : 1;
        }
        // The continuation runs outside the lock and its callbacks are awaited, so a slow or
        // throwing callback never blocks RunAsync; callback errors are dropped and do not undo the
        // recorded verdict.
        _ = work.ContinueWith(async t =>
        {
            // Only a print that completed and succeeded counts as printed.
            var printed = t.IsCompletedSuccessfully && t.Result.Success;
            lock (_lock)
            {
                // The verdict is stored before the callbacks run, so an attempt arriving during a
                // callback already sees it.
                if (printed) _printedLate[jobId] = DateTime.UtcNow;
                // Hold the failure for whichever attempt at this job asks next.
                else _failedLate[jobId] = (DateTime.UtcNow,
                    t.IsCompletedSuccessfully ? t.Result.ErrorMessage : t.Exception?.GetBaseException().Message);
                // Decrement instead of remove so a printer with another hung print still running
                // stays refused.
                if (_stuck.TryGetValue(printerId, out var n) && n > 1) _stuck[printerId] = n - 1;
                else _stuck.Remove(printerId);
            }

            if (!printed && _onLateFailed is not null)
            {
                // A faulted print reports the innermost exception message; a cancelled one reports
                // null.
                try { await _onLateFailed(jobId, t.IsCompletedSuccessfully ? t.Result.ErrorMessage : t.Exception?.GetBaseException().Message); }
                catch { /* swallow */ }
            }

            if (printed && _onLatePrinted is not null)
            {
                try { await _onLatePrinted(jobId); }
                catch { /* swallow */ }
            }
        }, TaskScheduler.Default);
    }

    /// <summary>Takes and clears a recorded verdict for a job, if one exists.</summary>
    public bool TryTakeLateVerdict(Guid jobId, out bool printed, out string? error)
    {
        lock (_lock)
        {
            // Printed wins if both maps somehow hold the job, matching the order in RunAsync.
            if (_printedLate.Remove(jobId)) { printed = true; error = null; return true; }
            if (_failedLate.Remove(jobId, out var failed)) { printed = false; error = failed.Error ?? "The server's printer failed this job after its deadline."; return true; }
        }
        printed = false; error = null; return false;
    }

    private void Prune()
    {
        var cutoff = DateTime.UtcNow - RememberFor;
        foreach (var id in _printedLate.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList()) _printedLate.Remove(id);
        foreach (var id in _failedLate.Where(kv => kv.Value.At < cutoff).Select(kv => kv.Key).ToList()) _failedLate.Remove(id);
    }
}
