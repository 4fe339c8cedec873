using System;
using System.Threading;
using System.Threading.Tasks;

using Alnerio.Update.Client.Center;
using Alnerio.Update.Client.History;
using Alnerio.Update.Contracts;
using Microsoft.Extensions.Logging;

namespace Alnerio.Update.Client;

/// <summary>
/// Runs one update check: fetch the manifest, gate it (cheap sequence check
/// first), decide, and — on <c>Apply</c> — stage then trigger.
/// </summary>
public sealed class UpdateOrchestrator
{
    private readonly ManifestClient _client;
    private readonly UpdateStager _stager;
    private readonly UpdateTrigger _trigger;
    private readonly IUpdateEntitlements _entitlements;
    private readonly IUpdateNotifier _notifier;
    private readonly IAcceptedSequenceStore _sequenceStore;
    private readonly Func<long> _committedSequence;
    private readonly Func<string> _currentVersion;
    private readonly UpdateOptions _options;
    private readonly UpdateHistoryRecorder _history;
    private readonly ILogger<UpdateOrchestrator> _logger;

    // Highest sequence triggered by this process (session floor): it raises the
    // accepted floor so a release already triggered this run is not staged and
    // triggered again before the install commits.
    private long _sessionFloor;

    // Sequence of the most recently triggered update in this process; together with
    // LastTriggeredAttemptId it lets ApplyStagedAsync refuse a duplicate request.
    private long _lastTriggeredSeq;

    public UpdateOrchestrator(ManifestClient client, UpdateStager stager, UpdateTrigger trigger, IUpdateEntitlements entitlements, IUpdateNotifier notifier, IAcceptedSequenceStore sequenceStore, Func<long> committedSequence, Func<string> currentVersion, UpdateOptions options, ILogger<UpdateOrchestrator>? logger = null, IUpdateHistorySink? historySink = null, Func<DateTimeOffset>? clock = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _stager = stager ?? throw new ArgumentNullException(nameof(stager));
        _trigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
        _entitlements = entitlements ?? throw new ArgumentNullException(nameof(entitlements));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        _sequenceStore = sequenceStore ?? throw new ArgumentNullException(nameof(sequenceStore));
        _committedSequence = committedSequence ?? throw new ArgumentNullException(nameof(committedSequence));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<UpdateOrchestrator>.Instance;
        _history = new UpdateHistoryRecorder(historySink ?? NullUpdateHistorySink.Instance, clock ?? (() => DateTimeOffset.UtcNow), _currentVersion, _logger);

        LogTriggeredButUnprovenStateAtStartup();
    }

    /// <summary>
    /// The most recently staged verified update on disk (from the last check/run, or
    /// one found on demand), or <see langword="null"/> when nothing is staged. Read by
    /// the UpdateCenter to show the staged-ready line and by ApplyStagedAsync to
    /// refuse when there is nothing to apply.
    /// </summary>
    public StagedUpdate? LastStaged { get; private set; }

    /// <summary>
    /// Identity of the most recently triggered attempt, so the trigger→commit evidence
    /// trail can correlate on-disk facts about THIS trigger, or
    /// <see langword="null"/> when no attempt has been triggered this process. Read by
    /// the UpdateCenter's commit-evidence probe scoping.
    /// </summary>
    public string? LastTriggeredAttemptId { get; private set; }

    /// <summary>
    /// Runs a single check/stage/trigger pass. Never throws for ordinary network or
    /// verification failures — those map to <see cref="UpdateRunOutcome"/> values.
    /// </summary>
    public async Task<UpdateRunResult> RunOnceAsync(CancellationToken ct)
    {
        // The committed sequence and the durable trigger record are read once, up front, so the
        // gate and every attempt id in this pass work from one consistent snapshot.
        long committed = _committedSequence();
        var (triggeredSeq, attempts) = _sequenceStore.ReadTriggered();

        // Staged releases at or below the committed sequence are reaped before the offline path
        // can call FindHighestStaged, so a release already installed is not picked up again.
        _stager.ReapCommitted(committed);

        // The accepted floor is the higher of the committed sequence and the session floor.
        // Example: committed 40 and session floor 42 give a floor of 42, so a seq 42 manifest is
        // skipped until the install commits.
        var state = new InstallState(_currentVersion(), Math.Max(committed, _sessionFloor));

        var fetched = await _client.FetchAsync(_options.ManifestUrl, ct).ConfigureAwait(false);
        if (!fetched.Accepted)
        {
            _history.RecordCheckedIfChanged("CannotReach", $"CannotReach: {fetched.RejectionReason}");
            // The feed is unreachable, so a staged release on disk may still be applied. It passes
            // through the same gate and decider as a fresh manifest.
            var staged = await TryTriggerStagedAsync(state, committed, triggeredSeq, attempts, ct).ConfigureAwait(false);
            if (staged is not null)
            {
                return staged;
            }

            _logger.LogInformation("No applicable update this poll: {Reason}", fetched.RejectionReason);
            return new UpdateRunResult(UpdateRunOutcome.NoManifest, fetched.RejectionReason);
        }

        var manifest = fetched.Manifest!;
        var result = await EvaluateFreshManifestAsync(state, manifest, committed, triggeredSeq, attempts, fetched, ct).ConfigureAwait(false);
        // The history key joins outcome and sequence, for example "Skipped:57". A repeat poll with
        // the same result therefore records nothing new, while a new sequence or outcome records
        // again.
        _history.RecordCheckedIfChanged($"{result.Outcome}:{manifest.ReleaseSequence}", result.Outcome == UpdateRunOutcome.Skipped ? "UpToDate" : $"{result.Outcome}: {result.Detail}");
        return result;
    }

    /// <summary>
    /// The gate + decide + stage + trigger tail of <see cref="RunOnceAsync"/> for a
    /// freshly fetched manifest.
    /// </summary>
    private async Task<UpdateRunResult> EvaluateFreshManifestAsync(InstallState state, UpdateManifest manifest, long committed, long triggeredSeq, int attempts, ManifestFetchResult fetched, CancellationToken ct)
    {
        // The sequence gate runs before the decider because it needs only numbers already read. A
        // committed or retry-exhausted release never reaches entitlement checks or a download.
        var status = UpdateGate.Evaluate(manifest.ReleaseSequence, committed, triggeredSeq, attempts);
        switch (status)
        {
            case UpdateGateStatus.SkipCommitted:
                return new UpdateRunResult(UpdateRunOutcome.Skipped, $"seq {manifest.ReleaseSequence} <= committed {committed}");
            case UpdateGateStatus.RetryBudgetExhausted:
                _logger.LogWarning(
                    "Update seq {Seq} ({Version}) failed {Attempts} times without committing; holding — awaiting a newer release or operator intervention",
                    manifest.ReleaseSequence, manifest.Version, attempts);
                _history.RecordRetryExhausted(manifest, NextAttemptId(manifest.ReleaseSequence, triggeredSeq, attempts), $"failed {attempts}x without committing");
                return new UpdateRunResult(UpdateRunOutcome.RetryBudgetExhausted, $"seq {manifest.ReleaseSequence} failed {attempts}x without committing");
        }

        var decision = UpdateDecider.Decide(state, manifest, _entitlements);
        switch (decision)
        {
            case UpdateDecision.Skip:
                // Skip covers several refusals. Only the jump-too-far case gets a warning, because
                // a far-ahead sequence would otherwise raise the floor and lock out real releases.
                if (IsJumpTooFar(manifest, state))
                {
                    _logger.LogWarning(
                        "Update manifest seq {Seq} jumps more than {Max} past {Floor}; refusing it (possible watermark poisoning)",
                        manifest.ReleaseSequence, 1000L, state.HighestAcceptedSequence);
                }

                return new UpdateRunResult(UpdateRunOutcome.Skipped, SkipDetail(manifest, state));

            case UpdateDecision.NotifyOnly:
                _logger.LogInformation("Feature upgrade {Version} available but not entitled; notifying", manifest.Version);
                _notifier.NotifyUpdateAvailable(manifest);
                _history.RecordLicenceRequired(manifest, NextAttemptId(manifest.ReleaseSequence, triggeredSeq, attempts));
                return new UpdateRunResult(UpdateRunOutcome.Notified, manifest.Version);

            case UpdateDecision.Apply:
                {
                    var stage = await _stager.DownloadAndStageAsync(manifest, fetched.Signed, ct).ConfigureAwait(false);
                    if (!stage.IsStaged)
                    {
                        _logger.LogWarning("Update {Version} failed to stage: {Reason}", manifest.Version, stage.Reason);
                        return new UpdateRunResult(UpdateRunOutcome.StageRejected, stage.Reason);
                    }

                    // The stage is recorded before the trigger. If the trigger defers or aborts,
                    // LastStaged still points at the verified release, and ApplyStagedAsync can
                    // use it later.
                    RememberStaged(stage.Staged!, attempts, triggeredSeq);
                    return await TriggerAsync(stage.Staged!, TriggerMode.Scheduled, UpdateActor.System, ct).ConfigureAwait(false);
                }

            // An unrecognised decision is reported as NoManifest, which neither stages nor
            // triggers anything.
            default:
                _logger.LogError("Unknown update decision {Decision} for seq {Seq}", decision, manifest.ReleaseSequence);
                return new UpdateRunResult(UpdateRunOutcome.NoManifest, "unknown decision");
        }
    }

    /// <summary>
    /// The offline path: attempt to apply a previously staged verified update when
    /// the current fetch failed. Returns <see langword="null"/> when there is nothing
    /// applicable staged. <see cref="UpdateGate.Evaluate"/> and
    /// <see cref="UpdateDecider.Decide"/> re-check
    /// seq/entitlements the same way a fresh manifest would.
    /// </summary>
    private async Task<UpdateRunResult?> TryTriggerStagedAsync(InstallState state, long committed, long triggeredSeq, int attempts, CancellationToken ct)
    {
        var staged = _stager.FindHighestStaged();
        if (staged is null)
        {
            return null;
        }

        var status = UpdateGate.Evaluate(staged.Manifest.ReleaseSequence, committed, triggeredSeq, attempts);
        // Any gate result other than Eligible returns null. The caller then reports NoManifest
        // instead of applying a committed or exhausted release.
        if (status != UpdateGateStatus.Eligible)
        {
            return null;
        }

        var decision = UpdateDecider.Decide(state, staged.Manifest, _entitlements);
        if (decision != UpdateDecision.Apply)
        {
            return null;
        }

        RememberStaged(staged, attempts, triggeredSeq);
        _logger.LogInformation(
            "Applying already-staged update {Version} (seq {Seq}) from disk",
            staged.Manifest.Version, staged.Manifest.ReleaseSequence);
        return await TriggerAsync(staged, TriggerMode.Scheduled, UpdateActor.System, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands a staged update to the installer and persists the same durable trigger
    /// mark for either manual or scheduled trigger. The rest of the branch derives
    /// its bookkeeping from <see cref="TriggerResult.Status"/>.
    /// </summary>
    private async Task<UpdateRunResult> TriggerAsync(StagedUpdate staged, TriggerMode mode, UpdateActor actor, CancellationToken ct)
    {
        // The trigger record is read again here instead of reusing the caller's snapshot. Both the
        // manual and the scheduled paths come through this method, and the id must match what is
        // durably recorded right now.
        var (sequenceAtTrigger, attemptsAtTrigger) = _sequenceStore.ReadTriggered();
        var seq = staged.Manifest.ReleaseSequence;
        var attemptId = NextAttemptId(seq, sequenceAtTrigger, attemptsAtTrigger);
        // Only a Triggered result advances the durable record, the session floor and the attempt
        // id. Deferred and Aborted leave the attempt count alone, so they use none of the retry
        // budget.
        var result = await _trigger.TriggerAsync(staged, _options.MaintenanceWindowHour, mode, ct).ConfigureAwait(false);
        switch (result.Status)
        {
            case TriggerStatus.Triggered:
                _history.RecordTriggered(staged.Manifest, attemptId, actor, mode == TriggerMode.Manual ? "manual" : null);
                // The durable mark is what counts attempts for the gate's retry budget. The
                // in-memory floor below guards against a second trigger before the next read in
                // this process.
                _sequenceStore.RecordTrigger(seq);
                _sessionFloor = Math.Max(_sessionFloor, seq);
                _lastTriggeredSeq = seq;
                LastTriggeredAttemptId = attemptId;
                return new UpdateRunResult(UpdateRunOutcome.Triggered, result.RequestPath);
            case TriggerStatus.Deferred:
                _history.RecordDeferred(staged.Manifest, attemptId, result.Reason);
                return new UpdateRunResult(UpdateRunOutcome.Deferred, result.Reason);
            case TriggerStatus.Aborted:
                return new UpdateRunResult(UpdateRunOutcome.Aborted, result.Reason);
            default:
                _logger.LogError("Unknown trigger status {Status} for seq {Seq}", result.Status, seq);
                return new UpdateRunResult(UpdateRunOutcome.NoManifest, "unknown trigger status");
        }
    }

    /// <summary>
    /// Read-only check backing the UpdateCenter's "Check for updates".
    /// Runs the SAME fetch + gate + decision chain as
    /// <see cref="RunOnceAsync"/> but with a STAGE-ONLY install branch:
    /// nothing is ever triggered, no attempt counter is touched, and the
    /// highest committed sequence is NEVER advanced. There is deliberately no
    /// offline-staged-first fast path (unlike <see cref="RunOnceAsync"/>'s
    /// <c>TryTriggerStagedAsync</c>): a check whose whole point is to report
    /// what the CURRENT feed says must never act on what an earlier check
    /// staged.
    /// </summary>
    public async Task<UpdateCheckResult> CheckOnlyAsync(CancellationToken ct)
    {
        long committed = _committedSequence();
        var (triggeredSeq, attempts) = _sequenceStore.ReadTriggered();
        var state = new InstallState(_currentVersion(), Math.Max(committed, _sessionFloor));

        var fetched = await _client.FetchAsync(_options.ManifestUrl, ct).ConfigureAwait(false);
        if (!fetched.Accepted)
        {
            // The staged directory is re-read even when the feed is unreachable, so the operator
            // still sees an accurate staged-ready line.
            RefreshStaged();
            _logger.LogInformation("Update check: cannot reach the feed ({Reason})", fetched.RejectionReason);
            _history.RecordChecked("CannotReach: " + (fetched.RejectionReason ?? ""));
            return new UpdateCheckResult(CheckOutcome.CannotReach, fetched.RejectionReason, LastStaged);
        }

        var manifest = fetched.Manifest!;
        var status = UpdateGate.Evaluate(manifest.ReleaseSequence, committed, triggeredSeq, attempts);
        UpdateCheckResult result;
        switch (status)
        {
            case UpdateGateStatus.SkipCommitted:
                result = new UpdateCheckResult(CheckOutcome.UpToDate, $"seq {manifest.ReleaseSequence} <= committed {committed}", LastStaged);
                break;
            case UpdateGateStatus.RetryBudgetExhausted:
                _history.RecordRetryExhausted(manifest, NextAttemptId(manifest.ReleaseSequence, triggeredSeq, attempts), $"failed {attempts}x without committing");
                result = new UpdateCheckResult(CheckOutcome.RetryExhausted, $"seq {manifest.ReleaseSequence} failed {attempts}x without committing", LastStaged);
                break;
            default:
                result = await CheckEligibleAsync(state, manifest, fetched, attempts, triggeredSeq, ct).ConfigureAwait(false);
                break;
        }

        _logger.LogInformation("Update check: {Outcome} ({Detail})", result.Outcome, result.Detail);
        _history.RecordChecked(result.Outcome == CheckOutcome.Staged ? "Staged: " + manifest.Version : result.Outcome + ": " + (result.Detail ?? ""));
        return result;
    }

    /// <summary>
    /// The decide + stage-only tail of <see cref="CheckOnlyAsync"/>, split out
    /// to keep that method a readable straight line.
    /// </summary>
    private async Task<UpdateCheckResult> CheckEligibleAsync(InstallState state, UpdateManifest manifest, ManifestFetchResult fetched, int attempts, long triggeredSeq, CancellationToken ct)
    {
        var decision = UpdateDecider.Decide(state, manifest, _entitlements);
        switch (decision)
        {
            case UpdateDecision.Skip:
                // Downgrade and no-expiry refusals are told apart by refusal code, so an older
                // manifest reads as up to date while a manifest without expiry reads as a
                // rejection.
                switch (UpdateDecider.RefusalCode(state, manifest))
                {
                    case "MANIFEST_OLDER_THAN_BUILD":
                        return new UpdateCheckResult(CheckOutcome.UpToDate, SkipDetail(manifest, state), LastStaged);
                    case "MANIFEST_NO_EXPIRY":
                        return new UpdateCheckResult(CheckOutcome.StageRejected, SkipDetail(manifest, state), LastStaged);
                    default:
                        // Jump-too-far also lands in Skip (the gate accepted
                        // the sequence, the decider refused the jump): a
                        // refusal, not "up to date" — see RunOnceAsync's
                        // IsJumpTooFar warning.
                        if (IsJumpTooFar(manifest, state))
                        {
                            return new UpdateCheckResult(CheckOutcome.StageRejected, SkipDetail(manifest, state), LastStaged);
                        }

                        break;
                }

                // Only _sessionFloor forces a Skip with a freshly committed
                // (or equal) sequence: this process already staged and
                // triggered that sequence earlier. The install itself
                // only completes later, in the updater process.
                return new UpdateCheckResult(CheckOutcome.PendingRestart, $"seq {manifest.ReleaseSequence} already triggered this session", LastStaged);

            case UpdateDecision.NotifyOnly:
                _notifier.NotifyUpdateAvailable(manifest);
                _history.RecordLicenceRequired(manifest, NextAttemptId(manifest.ReleaseSequence, triggeredSeq, attempts));
                return new UpdateCheckResult(CheckOutcome.LicenceRequired, manifest.Version, LastStaged);

            case UpdateDecision.Apply:
                {
                    var stage = await _stager.DownloadAndStageAsync(manifest, fetched.Signed!, ct).ConfigureAwait(false);
                    if (!stage.IsStaged)
                    {
                        _logger.LogWarning("Update {Version} failed to stage: {Reason}", manifest.Version, stage.Reason);
                        // A failed stage returns null for the staged release, not LastStaged, so a
                        // stale earlier stage is not offered after this failure.
                        return new UpdateCheckResult(CheckOutcome.StageRejected, stage.Reason, null);
                    }

                    // Stage-only: staged and verified, NEVER triggered. The
                    // result's LastStaged is the verified release ApplyStagedAsync
                    // may then apply.
                    RememberStaged(stage.Staged!, attempts, triggeredSeq);
                    return new UpdateCheckResult(CheckOutcome.Staged, manifest.Version, LastStaged);
                }

            default:
                _logger.LogError("Unknown update decision {Decision} for seq {Seq}", decision, manifest.ReleaseSequence);
                return new UpdateCheckResult(CheckOutcome.CannotReach, "unknown decision", LastStaged);
        }
    }

    /// <summary>
    /// Applies a previously staged verified update on an OPERATOR's explicit
    /// request: the UpdateCenter's info dialog
    /// after "Check for updates" lands on <see cref="CheckOutcome.Staged"/>.
    /// The staged directory is re-read first, the requested sequence must match
    /// it, the gate must still pass and the decision rule must still say
    /// <see cref="UpdateDecision.Apply"/> (entitlements; the anti-replay
    /// floors still hold for the staged sequence). No fresh manifest is fetched.
    /// </summary>
    public async Task<ApplyStagedResult> ApplyStagedAsync(long releaseSequence, UpdateActor actor, CancellationToken ct)
    {
        // The actor is recorded in history on trigger, so a null actor is refused before any disk
        // or store reads.
        ArgumentNullException.ThrowIfNull(actor);

        // Re-read the stage before trusting it: an on-disk stage from earlier
        // is not the same as one resolved again now.
        var staged = RefreshStaged();
        if (staged is null)
        {
            return Refuse(ApplyStagedStatus.NothingStaged, null, "no verified release is staged", null);
        }

        var seq = staged.Manifest.ReleaseSequence;
        // The operator approved one specific sequence. If a different release is now the highest
        // staged, it is refused rather than silently substituted.
        if (seq != releaseSequence)
        {
            return Refuse(ApplyStagedStatus.StaleRelease, null, $"staged seq {seq} != requested {releaseSequence}", staged);
        }

        var committed = _committedSequence();
        var (triggeredSeq, attempts) = _sequenceStore.ReadTriggered();

        // A duplicate click after a successful trigger in this process must
        // not rename the same durable attempt.
        if (_lastTriggeredSeq == seq && LastTriggeredAttemptId is not null)
        {
            return Refuse(ApplyStagedStatus.AlreadyPending, LastTriggeredAttemptId, "already triggered; restart pending", staged);
        }

        var status = UpdateGate.Evaluate(seq, committed, triggeredSeq, attempts);
        switch (status)
        {
            case UpdateGateStatus.SkipCommitted:
                return Refuse(ApplyStagedStatus.StaleRelease, null, $"seq {seq} <= committed {committed}", staged);
            case UpdateGateStatus.RetryBudgetExhausted:
                return Refuse(ApplyStagedStatus.RetryExhausted, null, $"seq {seq} failed {attempts}x without committing", staged);
        }

        var state = new InstallState(_currentVersion(), Math.Max(committed, _sessionFloor));
        switch (UpdateDecider.Decide(state, staged.Manifest, _entitlements))
        {
            case UpdateDecision.Apply:
                break;
            case UpdateDecision.NotifyOnly:
                return Refuse(ApplyStagedStatus.LicenceRequired, null, "feature release not covered by the licence", staged);
            default:
                return Refuse(ApplyStagedStatus.StaleRelease, null, SkipDetail(staged.Manifest, state), staged);
        }

        // TriggerMode.Manual adds the "manual" note to history. Otherwise this is the same durable
        // trigger path as a scheduled run.
        var triggered = await TriggerAsync(staged, TriggerMode.Manual, actor, ct).ConfigureAwait(false);
        if (triggered.Outcome == UpdateRunOutcome.Triggered)
        {
            _logger.LogInformation("Apply now: triggered {Version} (seq {Seq}) as attempt {AttemptId}", staged.Manifest.Version, seq, LastTriggeredAttemptId);
            return new ApplyStagedResult(ApplyStagedStatus.Triggered, LastTriggeredAttemptId, triggered.Detail, staged);
        }

        // The trigger refused or deferred: nothing committed — the operator
        // retries at a safer moment.
        return Refuse(ApplyStagedStatus.BackupFailed, null, triggered.Detail, staged);
    }

    /// <summary>
    /// True when the manifest's sequence is above the accepted floor but
    /// beyond the allowed forward jump.
    /// </summary>
    private static bool IsJumpTooFar(UpdateManifest manifest, InstallState state) =>
        manifest.ReleaseSequence > state.HighestAcceptedSequence
        && !ReleaseSequencePolicy.IsWithinForwardJump(
            manifest.ReleaseSequence,
            state.HighestAcceptedSequence,
            null);

    /// <summary>
    /// Operator-facing reason a decision landed on Skip, from the SAME
    /// <see cref="UpdateDecider.RefusalCode"/> the decider surfaces for its
    /// downgrade/no-expiry refusals. A jump failure on an in-window sequence
    /// is the remaining branch.
    /// </summary>
    private static string SkipDetail(UpdateManifest manifest, InstallState state) => UpdateDecider.RefusalCode(state, manifest) switch
    {
        "MANIFEST_OLDER_THAN_BUILD" => $"MANIFEST_OLDER_THAN_BUILD: seq {manifest.ReleaseSequence} <= this build's release floor {ReleaseSequencePolicy.RollbackFloor(state.HighestAcceptedSequence, null)}",
        "MANIFEST_NO_EXPIRY" => $"MANIFEST_NO_EXPIRY: seq {manifest.ReleaseSequence} carries no expiresAt",
        _ => IsJumpTooFar(manifest, state)
            ? $"seq {manifest.ReleaseSequence} jumps too far past {state.HighestAcceptedSequence} " +
              $"(max accepted {ReleaseSequencePolicy.MaxAcceptable(state.HighestAcceptedSequence, null)})"
            : $"seq {manifest.ReleaseSequence} <= floor {state.HighestAcceptedSequence}"
    };

    private ApplyStagedResult Refuse(ApplyStagedStatus status, string? attemptId, string? detail, StagedUpdate? staged)
    {
        // Refusals that mean something went wrong or is stale are logged as warnings.
        // NothingStaged, AlreadyPending and LicenceRequired are expected states and are logged as
        // information.
        if (status is ApplyStagedStatus.StaleRelease or ApplyStagedStatus.BackupFailed
            or ApplyStagedStatus.RetryExhausted)
        {
            _logger.LogWarning("Apply now refused: {Status} — {Detail}", status, detail);
        }
        else
        {
            _logger.LogInformation("Apply now refused: {Status} — {Detail}", status, detail);
        }

        return new ApplyStagedResult(status, attemptId, detail, staged);
    }

    /// <summary>
    /// The attempt id a TRIGGER for <paramref name="seq"/> would record NOW —
    /// the single derivation <see cref="TriggerAsync"/> also records with.
    /// A sequence other than the recorded one → attempt 1; the RECORDED
    /// sequence → the next attempt.
    /// </summary>
    public static string NextAttemptId(long seq, long triggeredSeq, int attempts) =>
        $"seq{seq}-a{(seq == triggeredSeq ? attempts + 1 : 1)}";

    /// <summary>
    /// Re-reads the staged directory on demand without a fetch;
    /// refreshes <see cref="LastStaged"/> as a side effect.
    /// </summary>
    private StagedUpdate? RefreshStaged() => LastStaged = _stager.FindHighestStaged();

    private void RememberStaged(StagedUpdate staged, int attemptsSoFar, long triggeredSeq)
    {
        LastStaged = staged;
        // The staged entry carries the id the next trigger of this sequence would record, so the
        // staged and triggered history lines can be matched up.
        _history.RecordStaged(staged.Manifest, NextAttemptId(staged.Manifest.ReleaseSequence, triggeredSeq, attemptsSoFar));
    }

    /// <summary>
    /// An update already triggered but not yet committed when this process
    /// starts is worth one diagnostic line. Informational only — nothing is
    /// inferred automatically.
    /// </summary>
    private void LogTriggeredButUnprovenStateAtStartup()
    {
        try
        {
            var committed = _committedSequence();
            var (triggeredSeq, attempts) = _sequenceStore.ReadTriggered();
            if (triggeredSeq > committed)
            {
                _logger.LogInformation(
                    "Update state at startup: seq {Seq} was triggered {Attempts}x but not yet committed (committed watermark {Committed}); will {Action} on the next in-window poll",
                    triggeredSeq, attempts, committed,
                    attempts >= 3 ? "HOLD (retry budget exhausted; awaiting a newer release or operator intervention)" : "RETRY");
            }
        }
        catch
        {
            // Startup hygiene should never compromise orchestrator creation.
        }
    }
}
