using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Alnerio.Devices.Abstractions;
using Microsoft.Extensions.Logging;

namespace Alnerio.Host;

/// <summary>
/// With the defaults, StaleAfter (8 s) is below AnswerWithin (9 s), so a command that is not
/// refused still has at least 1 s to run before HOST_TIMEOUT.
/// </summary>
public sealed class HostCommandRunnerOptions
{
    /// <summary>A command that waited longer than this before it ran is refused, because
    /// the other side has given up on it.</summary>
    public TimeSpan StaleAfter { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>How long a caller waits for an answer while the printer works. This is
    /// the ceiling before the host answers HOST_TIMEOUT and carries on.</summary>
    public TimeSpan AnswerWithin { get; init; } = TimeSpan.FromSeconds(9);

    /// <summary>How many completed job ids are remembered. A job whose answer arrived
    /// late comes back under the same id, and must not print twice.</summary>
    public int RecentJobsCapacity { get; init; } = 1000;

    /// <summary>For how long a completed job id is remembered. Long enough that a retry
    /// after a dropped connection still matches, short enough that a service which never
    /// stops does not remember every sale of the year.</summary>
    public TimeSpan RecentJobsTtl { get; init; } = TimeSpan.FromHours(24);

    /// <summary>Where the memory survives a restart.</summary>
    public string? PrintedJobsFile { get; init; }

    /// <summary>
    /// Used only to date remembered jobs for the TTL; queue waits are measured with Stopwatch
    /// instead.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;
}

/// <summary>
/// One command server for all local devices. Devices are not thread safe, and the bus
/// socket is a shared resource on the till; answering each request on its own would let
/// two of them talk to a device at the same time. So commands are queued and run one at
/// a time.
///
/// A queue with a single slow entry is worse than no queue: a caller whose answer is late
/// may have moved on, retried, and left, while its command is still running underneath –
/// and on a printer that is a second receipt. Three measures close that:
///
/// - a command that waited too long behind others is refused, because the answer is late
///   on the other side already;
/// - a job that has finished once is never printed again, identified by the caller's job
///   id (this is what survives across the host's own restarts, too);
/// - a job id that is still printing cannot be started a second time at all.
/// </summary>
public sealed class HostCommandRunner : IAsyncDisposable
{
    private readonly IDeviceHost _device;
    private readonly ILogger<HostCommandRunner> _logger;
    private readonly HostCommandRunnerOptions _options;
    /// <summary>
    /// Unbounded, so TryWrite fails only after DisposeAsync completes the writer. A single reader
    /// keeps the worker loop the only place where commands start.
    /// </summary>
    private readonly Channel<Func<Task>> _queue = Channel.CreateUnbounded<Func<Task>>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _worker;

    /// <summary>
    /// Guards _printed, _printedOrder, _inFlight and _stuck; device calls are always made outside
    /// it.
    /// </summary>
    private readonly object _jobsLock = new();
    private readonly Dictionary<string, DateTimeOffset> _printed = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the same ids as _printed, oldest first, so expiry and the capacity limit can drop them
    /// from the front.
    /// </summary>
    private readonly Queue<string> _printedOrder = new();
    /// <summary>
    /// Job ids handed to the device whose task has not completed yet.
    /// </summary>
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
    // After a timeout two commands address the same printer, and the bus accepts one wire
    // call at a time: a queued caller behind a stuck receipt would time out as well and
    // learn nothing. Per printer target, until the stuck command finishes.
    private readonly Dictionary<string, List<Task>> _stuck =
        new(StringComparer.OrdinalIgnoreCase);

    public HostCommandRunner(IDeviceHost device, ILogger<HostCommandRunner> logger, HostCommandRunnerOptions? options = null)
    {
        _device = device;
        _logger = logger;
        _options = options ?? new HostCommandRunnerOptions();
        // Loaded before the worker starts, so no command sees a half-filled memory and no lock is
        // needed here.
        LoadPrinted();
        _worker = Task.Run(WorkAsync);
    }

    public Task<DeviceExecuteResult> ExecuteAsync(DeviceCommand command, CancellationToken ct)
    {
        // Measured before the wait: the point of the check is that the caller stopped
        // counting some time ago, and that time is spent in this queue.
        var received = Stopwatch.GetTimestamp();
        return Enqueue(() => RunExecuteAsync(command, received, ct),
            (code, detail) => new DeviceExecuteResult(false, 0, code, detail));
    }

    public Task<DeviceTestResult> TestAsync(DeviceTestRequest request, CancellationToken ct)
    {
        var received = Stopwatch.GetTimestamp();
        return Enqueue(() => RunTestAsync(request, received, ct),
            (code, detail) => new DeviceTestResult(false, 0, code, detail));
    }

    /// <summary>Whether this job has already printed on this till.</summary>
    public bool HasPrinted(string jobId)
    {
        lock (_jobsLock)
        {
            Prune();
            return _printed.ContainsKey(jobId);
        }
    }

    private Task<T> Enqueue<T>(Func<Task<T>> run, Func<string, string, T> failure)
    {
        // Continuations run asynchronously, so a caller's own code never runs on the worker loop
        // and holds up the next command.
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var written = _queue.Writer.TryWrite(async () =>
        {
            try
            {
                answer.TrySetResult(await run());
            }
            catch (Exception ex)
            {
                // The caller learns what went wrong from the exception's type and message.
                answer.TrySetResult(failure(ex.GetType().Name, ex.Message));
            }
        });

        // This happens only after DisposeAsync has completed the writer.
        if (!written)
        {
            answer.TrySetResult(failure("HOST_BUSY", "The print host is shutting down."));
        }

        return answer.Task;
    }

    /// <summary>
    /// Each command is awaited before the next one starts. A command answered with HOST_TIMEOUT
    /// comes back to this loop while its device task still runs; the stuck list covers that gap.
    /// </summary>
    private async Task WorkAsync()
    {
        await foreach (var work in _queue.Reader.ReadAllAsync())
        {
            await work();
        }
    }

    private async Task<DeviceExecuteResult> RunExecuteAsync(
        DeviceCommand command,
        long received,
        CancellationToken ct)
    {
        var waited = Stopwatch.GetElapsedTime(received);
        // With the defaults, a command queued for 8.5 s is refused, and one queued for 3 s gets
        // the remaining 6 s of AnswerWithin.
        if (waited > _options.StaleAfter)
        {
            _logger.LogWarning(
                "Command {Kind} (job {JobId}) waited {Waited:N1} s behind other work; refused without printing",
                command.GetType().Name, command.JobId, waited.TotalSeconds);
            return new DeviceExecuteResult(
                false,
                (int)waited.TotalMilliseconds,
                "HOST_BUSY",
                $"The command waited {waited.TotalSeconds:0.#} s behind other work on the till; it was not printed.");
        }

        var jobId = command.JobId;
        // A null target shares the empty-string entry with every other command that has none.
        var target = command.ConnectionTarget ?? string.Empty;
        lock (_jobsLock)
        {
            // Commands without a job id skip all duplicate tracking and can print more than once.
            if (jobId is not null)
            {
                Prune();
                // This is checked before the stuck printer, so a retry of a finished job is
                // answered with success even while the printer is blocked, and nothing is sent.
                if (_printed.ContainsKey(jobId))
                {
                    _logger.LogInformation(
                        "Job {JobId} already printed on this till; duplicate suppressed", jobId);
                    return new DeviceExecuteResult(true);
                }
            }

            // This must come before the in-flight add. A refusal here sends nothing, so nothing
            // would ever remove the id again.
            if (IsStuck(target))
            {
                return StuckExecute(target);
            }

            // With one worker, this happens only while an earlier run of the same job is still
            // going after a timeout.
            if (jobId is not null && !_inFlight.Add(jobId))
            {
                return new DeviceExecuteResult(
                    false, 0, "HOST_BUSY", "The same receipt is still printing on the till.");
            }
        }

        Task<DeviceExecuteResult> work;
        try
        {
            // The device is not handed the caller's token: once sent, a command runs to the end.
            work = _device.ExecuteAsync(command, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A synchronous throw becomes a faulted task. It still clears the in-flight id and
            // reaches the caller as a failure result.
            work = Task.FromException<DeviceExecuteResult>(ex);
        }

        if (jobId is not null)
        {
            // Registered before the wait, so the id leaves _inFlight and is remembered even after
            // the answer has timed out.
            _ = work.ContinueWith(t => Finished(jobId, t), TaskScheduler.Default);
        }

        // Time spent waiting counts against the ceiling: waiting 3 s leaves 6 s. A zero budget
        // makes WaitAsync time out at once unless the task has already completed.
        var left = _options.AnswerWithin - waited;
        try
        {
            // A cancelled ct ends the wait with OperationCanceledException, which Enqueue turns
            // into a failure result. The device keeps running.
            var result = await work.WaitAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero, ct);
            if (jobId is not null)
            {
                // The continuation does this too. Repeating it is harmless, because the remove and
                // TryAdd take effect only once. Doing it here records the job before the answer
                // returns.
                Finished(jobId, work);
            }

            return result;
        }
        catch (OperationCanceledException) when (!work.IsCompleted)
        {
            MarkStuck(target, work);
            throw;
        }
        catch (TimeoutException)
        {
            // The printer is still working on it. Say so, and keep the job marked: the
            // answer is gone, the receipt is not. MarkStuck keeps the printer blocked
            // until the command actually returns.
            MarkStuck(target, work);
            _logger.LogWarning(
                "Command {Kind} (job {JobId}) still running after {Bound:N1} s; answered HOST_TIMEOUT",
                command.GetType().Name, jobId, _options.AnswerWithin.TotalSeconds);
            return new DeviceExecuteResult(
                false,
                (int)Stopwatch.GetElapsedTime(received).TotalMilliseconds,
                "HOST_TIMEOUT",
                "The till's printer is still busy with this receipt; a retry will not print it twice.");
        }
    }

    private async Task<DeviceTestResult> RunTestAsync(
        DeviceTestRequest request,
        long received,
        CancellationToken ct)
    {
        var waited = Stopwatch.GetElapsedTime(received);
        if (waited > _options.StaleAfter)
        {
            return new DeviceTestResult(
                false,
                (int)waited.TotalMilliseconds,
                "HOST_BUSY",
                $"The test waited {waited.TotalSeconds:0.#} s behind other work on the till; it was not run.");
        }

        var target = request.ConnectionTarget ?? string.Empty;
        lock (_jobsLock)
        {
            if (IsStuck(target))
            {
                return new DeviceTestResult(false, 0, "HOST_BUSY", StuckMessage(target));
            }
        }

        Task<DeviceTestResult> work;
        try
        {
            work = _device.TestAsync(request, CancellationToken.None);
        }
        catch (Exception ex)
        {
            work = Task.FromException<DeviceTestResult>(ex);
        }

        var left = _options.AnswerWithin - waited;
        try
        {
            return await work.WaitAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero, ct);
        }
        catch (OperationCanceledException) when (!work.IsCompleted)
        {
            MarkStuck(target, work);
            throw;
        }
        catch (TimeoutException)
        {
            MarkStuck(target, work);
            return new DeviceTestResult(
                false,
                (int)Stopwatch.GetElapsedTime(received).TotalMilliseconds,
                "HOST_TIMEOUT",
                "The till's printer did not finish the test in time.");
        }
    }

    /// <summary>
    /// Several late commands can pile up on one target. The printer counts as stuck until all of
    /// them have completed.
    /// </summary>
    private void MarkStuck(string target, Task work)
    {
        lock (_jobsLock)
        {
            if (!_stuck.TryGetValue(target, out var works))
            {
                _stuck[target] = works = new List<Task>();
            }

            works.Add(work);
        }

        // Prune when the printer finishes, and say that it takes work again.
        _ = work.ContinueWith(_ =>
        {
            lock (_jobsLock)
            {
                // Called for its side effect: it drops completed tasks and removes the target once
                // none remain.
                IsStuck(target);
            }

            _logger.LogInformation("Printer '{Target}' finished its late command; taking work again", target);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The caller must hold _jobsLock, because this changes _stuck.
    /// </summary>
    private bool IsStuck(string target)
    {
        if (!_stuck.TryGetValue(target, out var works))
        {
            return false;
        }

        works.RemoveAll(t => t.IsCompleted);
        if (works.Count > 0)
        {
            return true;
        }

        _stuck.Remove(target);
        return false;
    }

    private DeviceExecuteResult StuckExecute(string target)
    {
        _logger.LogWarning(
            "Printer '{Target}' is still busy with a late command; refused without printing", target);
        return new DeviceExecuteResult(false, 0, "HOST_BUSY", StuckMessage(target));
    }

    private static string StuckMessage(string target)
        => $"The till's printer '{target}' is still finishing an earlier job; nothing was sent to it.";

    /// <summary>
    /// Reached from the device task's continuation as well as from the worker, hence the lock.
    /// </summary>
    private void Finished(string jobId, Task<DeviceExecuteResult> work)
    {
        lock (_jobsLock)
        {
            _inFlight.Remove(jobId);

            // Remembered only once the device accepted the job: a failed print must be
            // retryable, and the point of remembering is the printed receipt.
            if (work.IsCompletedSuccessfully
                && work.Result.Success
                && _printed.TryAdd(jobId, _options.Clock.GetUtcNow()))
            {
                _printedOrder.Enqueue(jobId);
                // With the default of 1000, the 1001st printed id evicts the oldest one, even if
                // that id is still inside the TTL.
                while (_printedOrder.Count > _options.RecentJobsCapacity)
                {
                    _printed.Remove(_printedOrder.Dequeue());
                }

                // The file is rewritten on every newly printed job, while the lock is held.
                SavePrinted();
            }
        }
    }

    private void LoadPrinted()
    {
        var path = _options.PrintedJobsFile;
        if (path is null || !File.Exists(path))
        {
            return;
        }

        // A damaged memory must not stop the till from printing: the host starts with an
        // empty one instead.
        try
        {
            var jobs = JsonSerializer.Deserialize<List<PrintedJob>>(File.ReadAllText(path)) ?? [];
            var now = _options.Clock.GetUtcNow();
            // Sorted by print time so the front of _printedOrder is the oldest, which Prune relies
            // on. For duplicate ids, the earliest time wins.
            foreach (var job in jobs
                         .Where(j => j is not null && !string.IsNullOrEmpty(j.Id))
                         .OrderBy(j => j.At))
            {
                // Expired entries are skipped here rather than loaded and pruned later.
                if (now - job.At > _options.RecentJobsTtl || !_printed.TryAdd(job.Id, job.At))
                {
                    continue;
                }

                _printedOrder.Enqueue(job.Id);
            }

            while (_printedOrder.Count > _options.RecentJobsCapacity)
            {
                _printed.Remove(_printedOrder.Dequeue());
            }

            _logger.LogInformation("Remembered {Count} printed job(s) from {Path}", _printed.Count, path);
        }
        catch (Exception ex)
        {
            // Entries loaded before the failure are dropped too, so the memory holds either the
            // whole file or nothing.
            _printed.Clear();
            _printedOrder.Clear();
            _logger.LogWarning(ex, "The printed-jobs file {Path} could not be read; starting with an empty memory", path);
        }
    }

    private void SavePrinted()
    {
        var path = _options.PrintedJobsFile;
        if (path is null)
        {
            return;
        }

        var temp = path + ".tmp";
        try
        {
            var jobs = _printedOrder
                .Where(_printed.ContainsKey)
                .Select(id => new PrintedJob(id, _printed[id]))
                .ToList();
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Written to a side file and flushed to disk before the move, so a crash mid-write
            // leaves the previous file in place.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, jobs);
                stream.Flush(true);
            }

            File.Move(temp, path, true);
        }
        catch (Exception ex)
        {
            // The job stays remembered in memory; only its survival across a restart is lost.
            _logger.LogWarning(ex, "Could not save the printed-jobs file {Path}", path);
        }
    }

    /// <summary>
    /// The caller must hold _jobsLock. With a 24 h TTL, an id printed at 10:00 goes at the first
    /// check after 10:00 the next day.
    /// </summary>
    private void Prune()
    {
        // The queue is in arrival order, so expired ids sit at its front; an id that is no
        // longer in the map is dropped as well.
        while (_printedOrder.TryPeek(out var id)
               && (!_printed.TryGetValue(id, out var at)
                   || _options.Clock.GetUtcNow() - at > _options.RecentJobsTtl))
        {
            _printedOrder.Dequeue();
            _printed.Remove(id);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Commands already queued still run, and later calls get HOST_BUSY at once. After 5 s this
        // returns without waiting further.
        _queue.Writer.TryComplete();
        try
        {
            await _worker.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
        }
    }

    /// <summary>
    /// The shape of each entry in the printed-jobs file.
    /// </summary>
    private sealed record PrintedJob(string Id, DateTimeOffset At);
}
