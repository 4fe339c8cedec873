using Microsoft.Extensions.Logging;

namespace Alnerio.Updater.ServiceControl;

/// <summary>
/// Drives the main service through stop and start and confirms each by observation: a stop
/// counts only once the service reports Stopped AND the process that ran it is gone, a start
/// only once the service reports Running. Outcomes are returned, never thrown.
/// </summary>
public sealed class ServiceControlCoordinator
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly TimeSpan _gracefulGrace;
    private readonly TimeSpan _pollTimeout;
    private readonly TimeSpan _settlingDelay;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogger _logger;

    /// <param name="gracefulGrace">How long the service gets to reach Stopped after the stop request.</param>
    /// <param name="pollTimeout">How long to wait for its process to exit, and for a start to reach Running.</param>
    /// <param name="settlingDelay">Pause after a confirmed stop, so file handles are released before the swap.</param>
    public ServiceControlCoordinator(
        TimeSpan gracefulGrace,
        TimeSpan pollTimeout,
        TimeSpan settlingDelay,
        Func<DateTimeOffset> clock,
        Func<TimeSpan, CancellationToken, Task> delay,
        ILogger logger)
    {
        _gracefulGrace = gracefulGrace;
        _pollTimeout = pollTimeout;
        _settlingDelay = settlingDelay;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Waits (up to the grace period) for a stop already in progress to finish.</summary>
    public async Task AwaitPendingStopAsync(IServiceController controller, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(controller);
        if (controller.Query().State != ServiceRunState.StopPending)
            return;
        _logger.LogInformation("Waiting for a pending stop of the service to finish");
        await WaitForStateAsync(controller, s => s != ServiceRunState.StopPending, _gracefulGrace, ct).ConfigureAwait(false);
    }

    /// <summary>Starts the service unless it already runs, and waits until it reports Running.</summary>
    public async Task<StartOutcome> StartAndConfirmAsync(IServiceController controller, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(controller);
        try
        {
            var snapshot = controller.Query();
            switch (snapshot.State)
            {
                case ServiceRunState.Running:
                    return StartOutcome.Success(snapshot.ProcessId);
                case ServiceRunState.NotInstalled:
                    return StartOutcome.Failure("the service is not installed");
                case ServiceRunState.StopPending:
                    await WaitForStateAsync(controller, s => s != ServiceRunState.StopPending, _gracefulGrace, ct).ConfigureAwait(false);
                    break;
            }

            if (controller.Query().State is ServiceRunState.Stopped or ServiceRunState.Paused)
            {
                _logger.LogInformation("Starting the service");
                controller.IssueStart();
            }

            var running = await WaitForStateAsync(controller, s => s == ServiceRunState.Running, _pollTimeout, ct).ConfigureAwait(false);
            return running.State == ServiceRunState.Running
                ? StartOutcome.Success(running.ProcessId)
                : StartOutcome.Failure($"the service did not reach Running within {_pollTimeout} (state {running.State})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Starting the service failed");
            return StartOutcome.Failure("start failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops the service and confirms the stop twice: the service reports Stopped within the grace
    /// period, and the process id observed before the stop is no longer alive.
    /// </summary>
    public async Task<StopOutcome> StopAndConfirmAsync(IServiceController controller, IProcessProbe probe, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(probe);
        int? pid = null;
        try
        {
            var before = controller.Query();
            pid = before.ProcessId;
            if (before.State == ServiceRunState.NotInstalled)
                return StopOutcome.Failure("the service is not installed");

            if (before.State != ServiceRunState.Stopped)
            {
                if (before.State != ServiceRunState.StopPending)
                {
                    _logger.LogInformation("Stopping the service (pid {Pid})", pid);
                    controller.IssueStop();
                }

                var after = await WaitForStateAsync(controller, s => s == ServiceRunState.Stopped, _gracefulGrace, ct).ConfigureAwait(false);
                if (after.State != ServiceRunState.Stopped)
                    return StopOutcome.Failure($"the service did not stop within {_gracefulGrace} (state {after.State})", pid);
            }

            if (pid is null)
                return StopOutcome.Success(pidVerified: false, pid: null);

            var deadline = _clock() + _pollTimeout;
            while (probe.IsAlive(pid.Value))
            {
                if (_clock() >= deadline)
                    return StopOutcome.Failure($"the service reports Stopped but process {pid} is still alive after {_pollTimeout}", pid);
                await _delay(PollInterval, ct).ConfigureAwait(false);
            }

            await _delay(_settlingDelay, ct).ConfigureAwait(false);
            _logger.LogInformation("Service stop confirmed (process {Pid} exited)", pid);
            return StopOutcome.Success(pidVerified: true, pid);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Stopping the service failed");
            return StopOutcome.Failure("stop failed: " + ex.Message, pid);
        }
    }

    private async Task<ServiceSnapshot> WaitForStateAsync(
        IServiceController controller, Func<ServiceRunState, bool> done, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = _clock() + timeout;
        var snapshot = controller.Query();
        while (!done(snapshot.State) && _clock() < deadline)
        {
            await _delay(PollInterval, ct).ConfigureAwait(false);
            snapshot = controller.Query();
        }
        return snapshot;
    }
}
