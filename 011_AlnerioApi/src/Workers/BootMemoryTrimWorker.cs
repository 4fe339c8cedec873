namespace Alnerio.Api.Workers;

/// <summary>
/// Trims the host's working set once, a short time after boot. The worker waits for the host
/// to start and then for a grace delay. It then runs a single blocking, compacting,
/// full-generation collection and logs the working set before and after.
/// </summary>
public sealed class BootMemoryTrimWorker : BackgroundService
{
    /// <summary>The default grace delay after start, before the trim.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(45);

    private readonly IHostApplicationLifetime _lifetime;
    private readonly TimeProvider _clock;
    private readonly ILogger<BootMemoryTrimWorker> _logger;

    public BootMemoryTrimWorker(
        IHostApplicationLifetime lifetime,
        TimeProvider clock,
        ILogger<BootMemoryTrimWorker> logger)
    {
        _lifetime = lifetime;
        _clock = clock;
        _logger = logger;
        // Aggressive mode also asks the runtime to release memory back to the OS, which is what
        // lowers the working set rather than only the heap.
        Collect = static () => GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        Wait = Delay;
    }

    /// <summary>The collection to run. It is settable so that a test can replace it without
    /// forcing a real full collection.</summary>
    public Action Collect
    {
        get;
        set;
    }

    /// <summary>The grace delay. It is settable so that a test can shorten it.</summary>
    public TimeSpan Wait
    {
        get;
        set;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Both the start wait and the grace delay count as pre-trim time; cancellation at
            // either point skips the trim.
            await WaitForStartAsync(stoppingToken);
            await Task.Delay(Wait, _clock, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return; // shutting down before the grace elapsed — nothing to trim
        }

        // Working set is read just before and after the collection so the log shows what the one
        // trim freed.
        long before = Environment.WorkingSet;

        // Full-generation, blocking and compacting.
        Collect();
        _logger.LogInformation(
            "Boot memory trimmed once: working set {Before:N0} → {After:N0} bytes",
            before,
            Environment.WorkingSet);
    }

    /// <summary>Completes when ApplicationStarted fires or the token is cancelled, whichever
    /// comes first.</summary>
    private Task WaitForStartAsync(CancellationToken stoppingToken)
    {
        if (_lifetime.ApplicationStarted.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // Runs continuations asynchronously so completing from ApplicationStarted does not run the
        // trim wait inline on the host's start-up thread.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenRegistration startReg = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());
        // A stop before start completes the wait as cancelled, which ExecuteAsync catches and
        // returns from.
        CancellationTokenRegistration stopReg = stoppingToken.Register(() => started.TrySetCanceled(stoppingToken));

        return started.Task.ContinueWith(t =>
        {
            // Release both registrations once either one has fired.
            startReg.Dispose();
            stopReg.Dispose();
            return t;
        }, TaskScheduler.Default).Unwrap();
    }
}
