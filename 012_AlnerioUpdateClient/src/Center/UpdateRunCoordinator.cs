using Alnerio.Update.Client.History;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Update.Client.Center;

/// <summary>
/// The single in-process owner of a desktop's update UI state, whether the check was the scheduled
/// hosted service or a manual button (spec §11.5). <para>
/// One gate serialises both paths. If a manual action starts while another operation holds the gate,
/// it throws <see cref="UpdateRunInProgressException"/> instead of racing that operation. A scheduled
/// run that finds the gate held is skipped. A scheduled run or a manual check that fails records a
/// coarse "cannot reach" state and then rethrows. A manual apply stages through the orchestrator. When
/// the apply is accepted, it requests a host stop, so the update decision is made on the restarted
/// bootstrap and not during the closed session (§7.3, §11.4).</para></summary>
public sealed class UpdateRunCoordinator
{
    /// <summary>
    /// Zero-timeout gate shared by every operation; a held gate means skip or throw, never wait.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Guards only the status fields, so a snapshot can read them while an operation holds the
    /// async gate for a long await.
    /// </summary>
    private readonly object _stateGate = new();

    private readonly IUpdateLanes _lanes;
    private readonly IApplicationStopper _stopper;
    private readonly Action _reconcile;
    private readonly Func<string> _currentVersion;
    private readonly UpdateOptions _options;
    private readonly TimeSpan _stopDelay;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string? _pendingRequestPath;
    private readonly ILogger _logger;

    private UpdateCenterState _state;
    private DateTimeOffset? _lastCheckAt;
    private string? _lastCheckDetail;
    private string? _pendingAttemptId;

    /// <summary>The user-safe detail recorded when a run or check fails.</summary>
    public const string FailedDetail = "Failed";

    public UpdateRunCoordinator(
        IUpdateLanes lanes,
        IApplicationStopper stopper,
        Action reconcile,
        Func<string> currentVersion,
        UpdateOptions options,
        TimeSpan stopDelay,
        Func<DateTimeOffset>? clock = null,
        ILogger? logger = null,
        string? pendingRequestPath = null)
    {
        _lanes = lanes ?? throw new ArgumentNullException(nameof(lanes));
        _stopper = stopper ?? throw new ArgumentNullException(nameof(stopper));
        _reconcile = reconcile ?? throw new ArgumentNullException(nameof(reconcile));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _stopDelay = stopDelay;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Blank or whitespace is treated as "no path", which turns off the pending-request
        // refusal.
        _pendingRequestPath = string.IsNullOrWhiteSpace(pendingRequestPath) ? null : pendingRequestPath;
        _logger = logger ?? NullLogger.Instance;
        // An inactive installation starts as Disabled; later runs or checks can still overwrite
        // it.
        _state = options.IsActive ? UpdateCenterState.NeverChecked : UpdateCenterState.Disabled;
    }

    /// <summary>The diagnostics-surfaceable status; user-safe fields only (§11.10, §17).</summary>
    public UpdateCenterSnapshot Snapshot()
    {
        // Read outside the state lock, so the staged info and the state fields are not one atomic
        // view.
        var staged = _lanes.LastStaged;
        var current = _currentVersion();
        var info = staged is null
            ? null
            : new StagedReleaseInfo(
                staged.Manifest.Version,
                staged.Manifest.ReleaseSequence,
                staged.Manifest.Kind,
                staged.Manifest.ArtifactLength,
                staged.Manifest.PublishedAt);

        lock (_stateGate)
        {
            return new UpdateCenterSnapshot(
                _state,
                current,
                _lastCheckAt,
                _lastCheckDetail,
                info,
                _pendingAttemptId,
                _options.CheckIntervalMinutes,
                _options.MaintenanceWindowHour);
        }
    }

    /// <summary>The background scheduled run (§11.4). Skipped if a manual operation holds the gate,
    /// so a user action is never raced by a check.</summary>
    public async Task<ScheduledRunResult> RunScheduledAsync(CancellationToken ct)
    {
        // A timeout of zero tests the gate without queuing; cancellation still throws before the
        // test.
        if (!await _lock.WaitAsync(millisecondsTimeout: 0, ct).ConfigureAwait(false))
        {
            _logger.LogInformation("Scheduled update run skipped: a manual operation is in progress");
            return new ScheduledRunResult(Skipped: true, Result: null);
        }

        try
        {
            var run = await _lanes.RunOnceAsync(ct).ConfigureAwait(false);
            lock (_stateGate)
            {
                // Time, detail and state change under one lock so a snapshot never sees a mix of
                // two runs.
                _lastCheckAt = _clock();
                _lastCheckDetail = Describe(run.Outcome, run.Detail);
                _state = MapScheduled(run.Outcome);
            }

            return new ScheduledRunResult(false, run);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The failure is recorded so the surface reports a coarse state.
            RecordFailure(e);
            // Cancellation is not recorded as a failure; it leaves the previous state in place.
            throw;
        }
        finally
        {
            // Reconcile runs before the gate is released, so it never overlaps the next operation;
            // its errors are swallowed so the release always happens.
            SafeReconcile();
            _lock.Release();
        }
    }

    /// <summary>The manual check (§11.3). Throws <see cref="UpdateRunInProgressException"/> when
    /// another operation holds the gate; otherwise returns a typed result.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        if (!await _lock.WaitAsync(millisecondsTimeout: 0, ct).ConfigureAwait(false))
        {
            // The gate was not taken here, so no release is owed and the state is left alone.
            throw new UpdateRunInProgressException();
        }

        UpdateCenterState before;
        lock (_stateGate)
        {
            // The prior state is kept so a cancelled check can restore it instead of leaving
            // Checking behind.
            before = _state;
            _state = UpdateCenterState.Checking;
        }

        try
        {
            var result = await _lanes.CheckOnlyAsync(ct).ConfigureAwait(false);
            lock (_stateGate)
            {
                _lastCheckAt = _clock();
                _lastCheckDetail = Describe(result.Outcome, result.Detail);
                _state = MapCheck(result.Outcome);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            lock (_stateGate)
            {
                // Restore only if nothing else has replaced Checking in the meantime.
                if (_state == UpdateCenterState.Checking)
                {
                    _state = before;
                }
            }

            throw;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Record the failure so the surface reports a coarse "cannot reach" state.
            RecordFailure(e);
            throw;
        }
        finally
        {
            SafeReconcile();
            _lock.Release();
        }
    }

    /// <summary>The manual apply (§11.4). Stages through the orchestrator; on acceptance requests a
    /// host stop so the restore-or-block path takes over on restart.</summary>
    public async Task<ApplyStagedResult> ApplyStagedAsync(
        long releaseSequence, UpdateActor actor, CancellationToken ct)
    {
        if (!await _lock.WaitAsync(millisecondsTimeout: 0, ct).ConfigureAwait(false))
        {
            throw new UpdateRunInProgressException();
        }

        try
        {
            // The file check comes first, so a waiting request is reported without calling the
            // lanes at all.
            var result = TryRefusePendingRequest(releaseSequence)
                ?? await _lanes.ApplyStagedAsync(releaseSequence, actor, ct).ConfigureAwait(false);

            // Both statuses show Applying, but only a fresh trigger stops the host; AlreadyPending
            // stops nothing, so no second stop is queued.
            if (result.Status is ApplyStagedStatus.Triggered or ApplyStagedStatus.AlreadyPending)
            {
                lock (_stateGate)
                {
                    _state = UpdateCenterState.Applying;
                    _pendingAttemptId = result.AttemptId;
                }

                if (result.Status == ApplyStagedStatus.Triggered)
                {
                    ScheduleStop();
                }
            }

            return result;
        }
        finally
        {
            // Apply does not reconcile or record a failure; an exception keeps the current state.
            _lock.Release();
        }
    }

    /// <summary>Refuses a second apply while a request is still waiting for the updater service. The
    /// updater service and this host are separate processes (spec §4), so the in-process gate cannot
    /// see the other. Without this check, a second click during the stop delay would write a second
    /// request and queue a second stop. The presence of the request file is the signal.</summary>
    private ApplyStagedResult? TryRefusePendingRequest(long releaseSequence)
    {
        if (_pendingRequestPath is null || !File.Exists(_pendingRequestPath))
        {
            return null;
        }

        string attemptId;
        lock (_stateGate)
        {
            // With no attempt id in memory, for example after a restart, a zero-attempt id for
            // this sequence is built so the reply still carries one.
            attemptId = _pendingAttemptId
                ?? UpdateOrchestrator.NextAttemptId(releaseSequence, releaseSequence, attempts: 0);
        }

        _logger.LogInformation(
            "Apply now refused: an update request is already waiting for the updater service (attempt {AttemptId})", attemptId);

        return new ApplyStagedResult(
            ApplyStagedStatus.AlreadyPending,
            attemptId,
            "an update request is already waiting for the updater service",
            null);
    }

    /// <summary>Stops the host after a short delay, so the reply to the caller can go out first
    /// (spec §11.4). This runs as a detached task, because the caller already holds and releases the
    /// gate.</summary>
    private void ScheduleStop()
    {
        var delay = _stopDelay;
        // Fire-and-forget: the caller never awaits it, and a stopper exception is logged instead
        // of being lost on an unobserved task.
        _ = Task.Run(async () =>
        {
            // A zero or negative delay stops at once.
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }

            _logger.LogInformation("Manual update accepted; requesting application stop");
            try
            {
                _stopper.Stop();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Application stop after a manual update trigger threw");
            }
        });
    }

    private void SafeReconcile()
    {
        try
        {
            _reconcile();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "History reconcile threw (ignored)");
        }
    }

    private void RecordFailure(Exception ex)
    {
        // The exception is discarded on purpose; only the fixed wording reaches the surface.
        _ = ex;
        lock (_stateGate)
        {
            _lastCheckAt = _clock();
            // User-safe wording only; the exception and stack stay out of the surfaceable detail
            // (spec §17 — no secrets-bearing diagnostic).
            _lastCheckDetail = "Failed";
            _state = UpdateCenterState.CannotReach;
        }
    }

    /// <summary>Returns the outcome name. If the detail contains a known refusal code, that code is
    /// added after the name. The full detail is logged but never surfaced raw, so an internal value
    /// cannot leak to the page.</summary>
    private string? Describe<TOutcome>(TOutcome outcome, string? detail)
        where TOutcome : struct, Enum
    {
        if (detail is null)
        {
            // With no detail, nothing is logged and only the outcome name is returned.
            return outcome.ToString();
        }

        _logger.LogInformation("Update check {Outcome}: {Detail}", outcome, detail);

        // The first match in array order wins, with case-sensitive matching. For example, a detail
        // holding both codes yields "StageRejected: MANIFEST_OLDER_THAN_BUILD".
        var code = RefusalCodes.FirstOrDefault(c => detail.Contains(c, StringComparison.Ordinal));
        return code is null ? outcome.ToString() : $"{outcome}: {code}";
    }

    /// <summary>The refusal codes that may be surfaced next to an outcome.</summary>
    private static readonly string[] RefusalCodes =
    ["MANIFEST_OLDER_THAN_BUILD", "MANIFEST_NO_EXPIRY"];

    /// <summary>
    /// Deferred and Aborted both leave a staged release in hand; unlisted outcomes fall to
    /// CannotReach.
    /// </summary>
    private static UpdateCenterState MapScheduled(UpdateRunOutcome outcome) => outcome switch
    {
        UpdateRunOutcome.Triggered => UpdateCenterState.Applying,
        UpdateRunOutcome.Deferred => UpdateCenterState.Staged,
        UpdateRunOutcome.Notified => UpdateCenterState.LicenceRequired,
        UpdateRunOutcome.RetryBudgetExhausted => UpdateCenterState.RetryExhausted,
        UpdateRunOutcome.NoManifest => UpdateCenterState.CannotReach,
        UpdateRunOutcome.StageRejected => UpdateCenterState.CannotReach,
        UpdateRunOutcome.Aborted => UpdateCenterState.Staged,
        UpdateRunOutcome.Skipped => UpdateCenterState.UpToDate,
        _ => UpdateCenterState.CannotReach,
    };

    /// <summary>
    /// StageRejected has no arm of its own and shows as CannotReach.
    /// </summary>
    private static UpdateCenterState MapCheck(CheckOutcome outcome) => outcome switch
    {
        CheckOutcome.Staged => UpdateCenterState.Staged,
        CheckOutcome.UpToDate => UpdateCenterState.UpToDate,
        CheckOutcome.LicenceRequired => UpdateCenterState.LicenceRequired,
        CheckOutcome.RetryExhausted => UpdateCenterState.RetryExhausted,
        CheckOutcome.PendingRestart => UpdateCenterState.Applying,
        _ => UpdateCenterState.CannotReach,
    };
}
