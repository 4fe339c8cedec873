using Alnerio.Application.Common.Services;
using Alnerio.Application.Database;

namespace Alnerio.Api.Workers;

/// <summary>
/// Runs <see cref="AuditSecretScrubber"/> in the background once the host has started. It
/// waits for a short head start and then tries the scrub. If a maintenance window is open, or
/// the scrub fails, it waits <see cref="Retry"/> and tries again. It stops after the first pass
/// that succeeds.
/// </summary>
public sealed class AuditSecretScrubWorker : BackgroundService
{
    /// <summary>Default head start after the host has started, before the first scrub.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(10);

    /// <summary>Default wait after a failed scrub, or while maintenance is in progress.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);

    private readonly IHostApplicationLifetime _lifetime;
    private readonly IServiceScopeFactory _scopes;
    private readonly IDesktopMaintenanceState _maintenance;
    private readonly TimeProvider _clock;
    private readonly ILogger<AuditSecretScrubWorker> _logger;

    public AuditSecretScrubWorker(
        IHostApplicationLifetime lifetime,
        IServiceScopeFactory scopes,
        IDesktopMaintenanceState maintenance,
        TimeProvider clock,
        ILogger<AuditSecretScrubWorker> logger)
    {
        _lifetime = lifetime;
        _scopes = scopes;
        _maintenance = maintenance;
        _clock = clock;
        _logger = logger;
        Wait = Delay;
        Retry = RetryDelay;
    }

    /// <summary>The head-start wait before the first scrub. It is settable so that a test can
    /// shorten it.</summary>
    public TimeSpan Wait
    {
        get;
        set;
    }

    /// <summary>The wait after a failed scrub, or while maintenance is in progress. It is
    /// settable so that a test can shorten it.</summary>
    public TimeSpan Retry
    {
        get;
        set;
    }

    /// <summary>The scrubber options. The worker's clock is applied to them for each run.</summary>
    public AuditSecretScrubber.Options Options
    {
        get;
        set;
    } = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await WaitForStartAsync(stoppingToken);

            // The head start counts from ApplicationStarted, not from the moment the worker was
            // created.
            await Task.Delay(Wait, _clock, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // A maintenance window skips the scrub without touching the store and takes the
                // same Retry pause as a failure.
                bool inWindow = _maintenance.IsInMaintenance;
                bool scrubbed = !inWindow && await TryRunAsync(stoppingToken);
                if (scrubbed)
                {
                    // One successful pass ends the worker; the scrub never runs again in this
                    // host's lifetime.
                    return;
                }

                // Back off either way: the maintenance window must close before the next try,
                // and a failed scrub gets the same pause rather than a tight retry loop.
                await Task.Delay(Retry, _clock, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown.
        }
    }

    /// <summary>Resolves the tenant store in a new scope and runs one scrub pass. A failure is
    /// logged and reported as <c>false</c>.</summary>
    private async Task<bool> TryRunAsync(CancellationToken ct)
    {
        try
        {
            using IServiceScope scope = _scopes.CreateScope();
            // The store is taken from a fresh scope on each try, so a context that failed is never
            // reused.
            var store = scope.ServiceProvider.GetRequiredService<Application.Common.Interfaces.ITenantDbContext>();
            // The worker's clock replaces any clock set on Options, so a test TimeProvider drives
            // both the delays and the scrubber.
            await AuditSecretScrubber.RunAsync(store, _logger, Options with { Clock = _clock }, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Audit secret scrub failed; it resumes from its last batch on the next try (D872)");
            return false;
        }
    }

    /// <summary>Completes when ApplicationStarted fires or the token is cancelled, whichever
    /// comes first.</summary>
    private Task WaitForStartAsync(CancellationToken stoppingToken)
    {
        // If the host has already started, registering would be needless, so this returns at once.
        if (_lifetime.ApplicationStarted.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // Continuations run asynchronously so that firing ApplicationStarted does not run this
        // worker's code inline on the host's start-up path.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenRegistration startReg = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());
        // Cancelling the token faults the task as cancelled, which the caller's catch treats as
        // shutdown.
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
