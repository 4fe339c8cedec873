using Alnerio.Update.Contracts;
using Alnerio.Updater.Configuration;
using Alnerio.Updater.Core;
using Alnerio.Updater.Core.Journal;
using Alnerio.Updater.Core.State;
using Alnerio.Updater.Core.Swap;
using Alnerio.Updater.Core.Verification;
using Alnerio.Updater.Health;
using Alnerio.Updater.ServiceControl;
using Alnerio.UpdateSigning;
using Microsoft.Extensions.Logging;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// The executor's apply + rollback state machine. It verifies the staged release, extracts it into
/// a new <c>versions/&lt;version&gt;/</c> folder, probe-confirms the Windows service stop, repoints
/// the active-version pointer, starts the service and boot-verifies that <c>/health</c> reports the
/// new version. On failure it rolls back to the prior version with its own confirmed stop,
/// repoint and restart. Every step is journaled, so an interrupted apply is resolved at the next
/// start from where the last record left the system.
/// </summary>
public sealed class ApplyPipeline
{
    private readonly UpdaterConfig _config;
    private readonly IServiceController _service;
    private readonly IProcessProbe _processProbe;
    private readonly ServiceControlCoordinator _serviceControl;
    private readonly IHealthGate _health;
    private readonly IBackupPrecondition _backup;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ILogger _logger;

    // Bounds for the hardened extraction of the app tree.
    private const int AppTreeMaxEntries = 16_384;
    /// <summary>
    /// 2_147_483_648 bytes is 2 GiB (2 × 1024³); together with the entry cap it bounds one
    /// extracted app tree.
    /// </summary>
    private const long AppTreeMaxTotalBytes = 2_147_483_648L;
    /// <summary>
    /// Used as the prior-version label whenever the pointer names no version yet, so rollback plans
    /// and history lines always carry a non-null prior.
    /// </summary>
    private const string BaselineVersionLabel = "0.0.0-baseline";

    private readonly UpdateJournal _journal;
    private readonly HighestAppliedSequenceStore _watermark;
    private readonly ProcessedRequestStore _processed;
    private readonly RollbackPlanStore _rollbackStore;
    private readonly StagedUpdateLocator _locator;
    private readonly ActiveVersionPointer _pointer;
    private readonly InstallTreeActivator _activator;
    private readonly HardenedZipExtractor _extractor;
    private readonly TrustedKeySetStore _keySets;
    private readonly ApplyHistoryWriter _history;

    public ApplyPipeline(
        UpdaterConfig config,
        IServiceController service,
        IProcessProbe processProbe,
        ServiceControlCoordinator serviceControl,
        IHealthGate health,
        IBackupPrecondition backup,
        Func<DateTimeOffset> clock,
        ILogger? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _processProbe = processProbe ?? throw new ArgumentNullException(nameof(processProbe));
        _serviceControl = serviceControl ?? throw new ArgumentNullException(nameof(serviceControl));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _backup = backup ?? throw new ArgumentNullException(nameof(backup));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        var paths = config.Paths;
        _journal = new UpdateJournal(paths.JournalDir, clock);
        _watermark = new HighestAppliedSequenceStore(paths.StateDir);
        _processed = new ProcessedRequestStore(paths.StateDir);
        _rollbackStore = new RollbackPlanStore(paths.StateDir);
        _keySets = new TrustedKeySetStore(
            paths.StateDir, config.Installer.RecoveryKeys, config.Installer.ProductId);
        // The key set is read through a delegate on each locate, so a rotation adopted after
        // construction applies to the next lookup without rebuilding the locator.
        _locator = new StagedUpdateLocator(paths.StagingRoot,
            () => _keySets.EffectiveReleaseKeys(config.Installer.TrustedKeys));
        _pointer = new ActiveVersionPointer(paths.ActivePointerPath);
        _activator = new InstallTreeActivator(paths.VersionsRoot, paths.InstallDir, _pointer,
            BuildProtectedPaths(paths));
        _extractor = new HardenedZipExtractor(AppTreeMaxEntries, AppTreeMaxTotalBytes);
        _history = new ApplyHistoryWriter(paths.StateDir, paths.AcceptedSequencePath, clock, _logger);
    }

    /// <summary>
    /// The install-root-relative paths the activator must never touch: the version trees, the
    /// active-version pointer and its temp file, the updater's own folder, the installer's
    /// desktop settings files and the uninstaller files.
    /// </summary>
    static string[] BuildProtectedPaths(UpdaterPaths p)
    {
        // Derived from the layout, not hardcoded, so a relocated layout keeps its own version tree
        // and pointer protected.
        string versionTree = Path.GetRelativePath(p.InstallDir, p.VersionsRoot);
        // The pointer's ".tmp" sibling below is derived from this relative path, so both stay
        // protected if the pointer is relocated.
        string pointer = Path.GetRelativePath(p.InstallDir, p.ActivePointerPath);
        return
        [
            versionTree,                          // the version trees themselves
            pointer,                              // the active-version pointer
            pointer + ".tmp",                     // its temp file
            "Updater",                            // never the updater's own folder
            "appsettings.Desktop.json",           // installer-written settings
            "appsettings.Desktop.Local.json",     // desktop-owned settings
            "unins*.exe", "unins*.dat", "unins*.msg",
        ];
    }

    /// <summary>
    /// The installer-owned trust settings with the trusted release keys replaced by the currently
    /// effective key set.
    /// </summary>
    private InstallerOwnedConfig EffectiveInstaller() =>
        _config.Installer with { TrustedKeys = _keySets.EffectiveReleaseKeys(_config.Installer.TrustedKeys).ToList() };

    /// <summary>
    /// Adopt a relayed key set, validated by <see cref="TrustedKeySetStore.TryAdopt"/>. An adopted
    /// rotation and a rejection are both logged as warnings; a rejection is not fatal.
    /// </summary>
    public bool AdoptKeySet(string candidateJson, out string reason)
    {
        try
        {
            // TryAdopt sets the reason on both outcomes; the catch below overwrites it only when
            // persisting throws.
            bool adopted = _keySets.TryAdopt(candidateJson, out reason);
            if (adopted)
                _logger.LogWarning("Trusted update keys rotated: {Reason}", reason);
            else
                _logger.LogWarning("Relayed key set rejected: {Reason}", reason);
            return adopted;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = "could not persist the key set: " + ex.Message;
            _logger.LogError(ex, "Could not persist an adopted key set");
            return false;
        }
    }

    /// <summary>Process one inbox request end to end (the <c>APPLY</c> path).</summary>
    public async Task<ApplyResult> ApplyAsync(ParsedRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        string updateId = request.UpdateId;

        // Checked before locating or journaling, so a replayed request for a committed id writes
        // nothing and only ensures the service runs.
        if (_processed.IsProcessed(updateId))
        {
            _logger.LogInformation("Update '{UpdateId}' already applied — ignoring duplicate request", updateId);
            return await AbortPreMutationAsync(ApplyResult.AlreadyApplied(updateId), ct).ConfigureAwait(false);
        }

        var located = _locator.Locate(updateId);
        if (located is null)
        {
            _logger.LogWarning("No staged release matches update id '{UpdateId}'", updateId);
            // Recorded in the history even though no stage exists.
            _history.FinishedWithoutStart(
                UpdateIdConventions.TryParseSequence(updateId), null, null,
                "UnknownUpdate", $"no staged release matches '{updateId}'");
            return await AbortPreMutationAsync(ApplyResult.Unknown(updateId), ct).ConfigureAwait(false);
        }

        long seq = located.Manifest.ReleaseSequence;
        string version = located.Manifest.Version;

        try
        {
            // The first journal write for this attempt. Corrupt-journal and unresolved-attempt
            // failures abort here, before any stage copy or extraction.
            _journal.Append(updateId, UpdateState.Downloaded, seq, version);
        }
        catch (JournalCorruptException ex)
        {
            _logger.LogError(ex, "Journal is corrupt; refusing to start update '{UpdateId}'", updateId);
            return await AbortPreMutationAsync(ApplyResult.Quarantined("journal corrupt: " + ex.Message), ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Cannot start a new attempt over an unresolved one for '{UpdateId}'", updateId);
            return await AbortPreMutationAsync(
                ApplyResult.Quarantined("unresolved in-progress attempt: " + ex.Message), ct).ConfigureAwait(false);
        }

        // A fresh request always starts from Downloaded; the resume path passes the last
        // journaled state instead.
        return await DriveForwardAsync(updateId, located, request.CoreRequest, lastState: UpdateState.Downloaded, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Return a quarantined abort for an inbox body that could not be read or parsed at all,
    /// after making sure the service is running.
    /// </summary>
    public Task<ApplyResult> RejectUnreadableRequestAsync(string reason, CancellationToken ct) =>
        AbortPreMutationAsync(ApplyResult.Quarantined(reason), ct);

    /// <summary>Resolve an in-progress attempt found in the journal at boot (the <c>RESUME</c> path).</summary>
    public async Task<ApplyResult> ResumeAsync(CancellationToken ct)
    {
        var resolution = _journal.Resolve();
        switch (resolution.Action)
        {
            case ResolutionAction.None:
                return ApplyResult.Idle(resolution.Reason ?? "nothing in progress");

            case ResolutionAction.Quarantine:
                _logger.LogError("Journal resolved to Quarantine: {Reason}", resolution.Reason);
                return ApplyResult.Quarantined(resolution.Reason ?? "journal quarantined");

            case ResolutionAction.Commit:
                // Commit and Restore resolutions carry the record that decided them; the
                // null-forgiving access relies on the journal always supplying it for these
                // actions.
                return CommitFromRecord(resolution.LastRecord!);

            case ResolutionAction.Restore:
                return await RestoreAsync(resolution.LastRecord!, ct).ConfigureAwait(false);

            case ResolutionAction.Resume:
                return await ResumePreMutationAsync(resolution.LastRecord!, ct).ConfigureAwait(false);

            default:
                return ApplyResult.Quarantined($"unhandled resolution {resolution.Action}");
        }
    }

    private async Task<ApplyResult> DriveForwardAsync(
        string updateId, LocatedUpdate located, UpdateRequest coreRequest, UpdateState lastState, CancellationToken ct)
    {
        long seq = located.Manifest.ReleaseSequence;
        string version = located.Manifest.Version;

        long highest;
        try
        {
            // The watermark is read once per attempt and passed to verification as the
            // anti-downgrade floor.
            highest = _watermark.Read();
        }
        catch (InvalidDataException ex)
        {
            string reason = "anti-downgrade watermark corrupt: " + ex.Message;
            _logger.LogError(ex, "Anti-downgrade watermark is corrupt; refusing update '{UpdateId}'", updateId);
            // Journaled as Quarantined so the next Resolve does not treat this attempt as in
            // progress.
            _journal.Append(updateId, UpdateState.Quarantined, seq, version);
            _history.FinishedWithoutStart(seq, PriorLabel(), version, "Quarantined", reason);
            return await AbortPreMutationAsync(ApplyResult.Quarantined(reason), ct).ConfigureAwait(false);
        }

        // Private staging copy: all verification, hashing and extraction from here on use the
        // executor-private copy, never the shared stage.
        LocatedUpdate staged;
        try
        {
            // The copy is verified against the effective key set, so a rotated key is honored for
            // the copy as well as for the verdict.
            staged = PrivateStagingCopy.Create(located, updateId, _config.Paths.ExecutorWorkDir,
                EffectiveInstaller().TrustedKeys);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            string reason = "could not take a private copy of the staged release: " + ex.Message;
            _journal.Append(updateId, UpdateState.Failed, seq, version);
            _history.FinishedWithoutStart(seq, PriorLabel(), version, "VerificationFailed", reason);
            return await AbortPreMutationAsync(ApplyResult.VerificationFailed(reason), ct).ConfigureAwait(false);
        }

        try
        {
            return await VerifyExtractAndApplyAsync(updateId, staged, coreRequest, lastState, highest, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Discarded on every exit, including the exceptions thrown from the mutation window,
            // so no private copy outlives the attempt.
            PrivateStagingCopy.Discard(staged);
        }
    }

    private async Task<ApplyResult> VerifyExtractAndApplyAsync(
        string updateId, LocatedUpdate located, UpdateRequest coreRequest, UpdateState lastState, long highest, CancellationToken ct)
    {
        long seq = located.Manifest.ReleaseSequence;
        string version = located.Manifest.Version;

        // 1) Verify via the core — nothing is mutated before this passes. Freshness is checked
        // against this updater's own injectable clock, never the client's.
        var verdict = ExecutorVerifier.Verify(
            coreRequest,
            located.Signed,
            located.ArtifactPath,
            EffectiveInstaller(),
            highest,
            _clock.Invoke());
        // Verification failure is journaled and written to history with no Started line, since
        // Started is reserved for verified attempts.
        if (!verdict.IsValid)
        {
            _journal.Append(updateId, UpdateState.Failed, seq, version);
            _history.FinishedWithoutStart(seq, PriorLabel(), version, "VerificationFailed", verdict.Reason);
            return await AbortPreMutationAsync(
                ApplyResult.VerificationFailed(verdict.Reason ?? "executor verification failed"), ct).ConfigureAwait(false);
        }

        // Every attempt that passed verification gets a Started line in the history.
        string attemptId = _history.Started(seq, PriorLabel(), version);

        // 2) The recent-backup precondition — no backup, no mutation.
        if (!_backup.HasRecentBackup())
        {
            // A missing backup is journaled as Failed, the same terminal state as a
            // failed check, so the journal does not resume it.
            _journal.Append(updateId, UpdateState.Failed, seq, version);
            _history.Finished(attemptId, seq, PriorLabel(), version, "BackupMissing", "no recent pre-update backup");
            return await AbortPreMutationAsync(
                ApplyResult.BackupMissing("no recent pre-update backup; aborting before any mutation"), ct).ConfigureAwait(false);
        }

        // 3) Extract the app tree into the versioned folder BEFORE the stop: a corrupt artifact
        //    aborts while the service still runs. Any leftover partial from a prior attempt is
        //    cleared first (re-extraction is an idempotent redo).
        string newVersionDir = Path.Combine(_config.Paths.VersionsRoot, version);
        try
        {
            // A version folder left by an interrupted attempt is deleted first so extraction never
            // merges into stale files.
            if (Directory.Exists(newVersionDir))
                Directory.Delete(newVersionDir, recursive: true);
            _extractor.Extract(located.ArtifactPath, newVersionDir);
        }
        catch (Exception ex) when (ex is ZipExtractionException or IOException)
        {
            _journal.Append(updateId, UpdateState.Failed, seq, version);
            _history.Finished(attemptId, seq, PriorLabel(), version, "VerificationFailed", "artifact extraction failed: " + ex.Message);
            return await AbortPreMutationAsync(
                ApplyResult.VerificationFailed("artifact extraction failed: " + ex.Message), ct).ConfigureAwait(false);
        }

        // Journal only the validation steps the resumed attempt has not recorded yet.
        if (lastState == UpdateState.Downloaded)
        {
            _journal.Append(updateId, UpdateState.Verified, seq, version);
            _journal.Append(updateId, UpdateState.HandedOff, seq, version);
        }
        else if (lastState == UpdateState.Verified)
        {
            _journal.Append(updateId, UpdateState.HandedOff, seq, version);
        }

        return await MutationWindowAsync(updateId, located, attemptId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Used for every exit before the stop is issued; it never changes the result it is given.
    /// </summary>
    private async Task<ApplyResult> AbortPreMutationAsync(ApplyResult abort, CancellationToken ct)
    {
        // Settle any pending stop first, then make sure the service is running again. An already
        // running service is left as it is.
        try
        {
            await _serviceControl.AwaitPendingStopAsync(_service, ct).ConfigureAwait(false);
            var started = await _serviceControl.StartAndConfirmAsync(_service, ct).ConfigureAwait(false);
            if (!started.Running)
                _logger.LogWarning("Pre-mutation abort could not restart '{Service}': {Reason}",
                    _config.Installer.ServiceName, started.Reason);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Pre-mutation abort restart threw for '{Service}'",
                _config.Installer.ServiceName);
        }

        return abort;
    }

    private async Task<ApplyResult> MutationWindowAsync(
        string updateId, LocatedUpdate located, string attemptId, CancellationToken ct)
    {
        long seq = located.Manifest.ReleaseSequence;
        string version = located.Manifest.Version;
        // Read here, not passed in, so the plan records the version actually active just before
        // the stop.
        string priorLabel = _pointer.Read() ?? BaselineVersionLabel;

        // The rollback plan must exist on disk before the first mutation.
        _rollbackStore.Write(new RollbackPlan { UpdateId = updateId, PriorVersion = priorLabel, TargetVersion = version });
        _journal.Append(updateId, UpdateState.Applying, seq, version);

        // Stop, PID-confirmed.
        var stop = await _serviceControl.StopAndConfirmAsync(_service, _processProbe, ct).ConfigureAwait(false);
        // The pointer is still untouched, so restarting the service returns the machine to its
        // prior state and the plan can be cleared.
        if (!stop.Stopped)
        {
            // No swap has begun; put the service back rather than leave it stopped.
            await TryStartAsync(ct).ConfigureAwait(false);
            _rollbackStore.Clear();
            _journal.Append(updateId, UpdateState.Failed, seq, version);
            _history.Finished(attemptId, seq, priorLabel, version, "StopFailed", stop.Reason);
            return ApplyResult.StopFailed(stop.Reason ?? "service stop could not be PID-confirmed");
        }

        // The rollback source may not exist yet on a first-ever update, so seed it before
        // repointing — the pointer still names the prior version.
        _activator.EnsureRollbackSource(priorLabel);

        // Repoint to versions/<version>/, then start.
        _activator.Activate(version);
        var start = await _serviceControl.StartAndConfirmAsync(_service, ct).ConfigureAwait(false);

        // Boot verification: the version-aware /health must report the new version.
        var health = start.Running
            ? await _health.WaitForHealthyAsync(_config.HealthUrl, version, ct).ConfigureAwait(false)
            : null;
        // Health is only awaited when the start was confirmed; a null health result means the
        // service never ran.
        if (!start.Running || health is null || !health.Healthy)
        {
            string why = start.Running
                ? (health!.Reason ?? "version-aware health check failed")
                : (start.Reason ?? "service did not start on the new version");
            _logger.LogError("Boot verification failed ({Why}); rolling back to '{Prior}'", why, priorLabel);

            // Probe-confirmed stop before repointing back.
            await _serviceControl.StopAndConfirmAsync(_service, _processProbe, ct).ConfigureAwait(false);
            TryRollbackTree(priorLabel);
            await TryStartAsync(ct).ConfigureAwait(false);

            _rollbackStore.Clear();
            _journal.Append(updateId, UpdateState.Failed, seq, version);
            _history.Finished(attemptId, seq, priorLabel, version, "RolledBack", why);
            return ApplyResult.RolledBack($"rolled back to '{priorLabel}': {why}");
        }

        // BootVerified is journaled before the bookkeeping so a crash inside Commit
        // resumes through CommitFromRecord, not Restore.
        _journal.Append(updateId, UpdateState.BootVerified, seq, version);
        Commit(updateId, seq);
        _journal.Append(updateId, UpdateState.Committed, seq, version);
        _history.Finished(attemptId, seq, priorLabel, version, "Committed");
        _logger.LogInformation("Update '{UpdateId}' committed at version {Version} (seq {Seq})", updateId, version, seq);
        return ApplyResult.Committed(version, seq);
    }

    /// <summary>
    /// Resume point "committing": boot-verified before the crash; only the bookkeeping remains.
    /// Idempotent; an already-processed id or raised watermark is a no-op.
    /// </summary>
    private ApplyResult CommitFromRecord(JournalRecord last)
    {
        _logger.LogInformation("Resuming: finalizing commit for '{UpdateId}' (boot-verified before crash)", last.AttemptId);
        // The attempt id from the journal is the update id, so the same id is marked processed as
        // on the forward path.
        Commit(last.AttemptId, last.ReleaseSequence);
        _journal.Append(last.AttemptId, UpdateState.Committed, last.ReleaseSequence, last.Version);
        CloseHistoryOnResume(last, "Committed", "committed on resume");
        // The empty string only covers a record without a version; the release sequence is still
        // reported.
        return ApplyResult.Committed(last.Version ?? string.Empty, last.ReleaseSequence);
    }

    /// <summary>
    /// Resume point "restoring": a swap (and possibly a half-failed rollback) was in progress.
    /// Drive to the rolled-back end state: stop PID-confirmed, point back to the prior version,
    /// re-sync the tree, restart.
    /// </summary>
    private async Task<ApplyResult> RestoreAsync(JournalRecord last, CancellationToken ct)
    {
        RollbackPlan? plan = _rollbackStore.Read();
        // Without a plan the restore targets the baseline label.
        string priorLabel = plan?.PriorVersion ?? BaselineVersionLabel;
        _logger.LogWarning("Resuming: restoring after an interrupted swap for '{UpdateId}' → '{Prior}'", last.AttemptId, priorLabel);

        await _serviceControl.StopAndConfirmAsync(_service, _processProbe, ct).ConfigureAwait(false);
        TryRollbackTree(priorLabel);
        await TryStartAsync(ct).ConfigureAwait(false);

        _rollbackStore.Clear();
        // Journaled as Failed so the attempt is terminal and the next boot resolves
        // nothing.
        _journal.Append(last.AttemptId, UpdateState.Failed, last.ReleaseSequence, last.Version);
        CloseHistoryOnResume(last, "RolledBack", $"restored to '{priorLabel}' after an interrupted apply");
        return ApplyResult.RolledBack($"restored to '{priorLabel}' after an interrupted apply");
    }

    /// <summary>
    /// Resume an attempt that was interrupted BEFORE the mutation window. Locate the staged
    /// release again and drive forward from the recorded state; nothing was mutated before the
    /// stop was issued, so no restore is needed. A vanished stage resolves as an UnknownUpdate
    /// abort.
    /// </summary>
    private async Task<ApplyResult> ResumePreMutationAsync(JournalRecord last, CancellationToken ct)
    {
        string updateId = last.AttemptId;
        var located = _locator.Locate(updateId);
        if (located is null)
        {
            _journal.Append(updateId, UpdateState.Failed, last.ReleaseSequence, last.Version);
            CloseHistoryOnResume(last, "UnknownUpdate", $"no staged release matches '{updateId}'");
            return ApplyResult.Unknown(updateId);
        }

        _logger.LogInformation("Resuming pre-mutation attempt '{UpdateId}' from {State}", updateId, last.State);
        // The original request body is not journaled, so verification is rerun with a request that
        // carries only the id.
        var request = new UpdateRequest { UpdateId = updateId };
        return await DriveForwardAsync(updateId, located, request, last.State, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The plan is cleared first and the id marked processed last; each step is a no-op when
    /// repeated on resume.
    /// </summary>
    private void Commit(string updateId, long seq)
    {
        _rollbackStore.Clear();
        _watermark.Advance(seq);
        _processed.MarkProcessed(updateId);
    }

    private void TryRollbackTree(string priorLabel)
    {
        // Only file-access failures are caught; the pointer is still moved back even when the tree
        // re-sync is partial.
        try { _activator.RollbackTo(priorLabel); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Rollback tree re-sync to '{Prior}' failed (files locked?); pointer restored, tree may be partial", priorLabel);
        }
    }

    private async Task TryStartAsync(CancellationToken ct)
    {
        // Any exception, including cancellation, is swallowed so rollback bookkeeping after the
        // restart always runs.
        try { _ = await _serviceControl.StartAndConfirmAsync(_service, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Best-effort service restart threw during rollback");
        }
    }

    /// <summary>
    /// The prior-version label history records carry — <see cref="BaselineVersionLabel"/> before
    /// the first update exists or when the pointer cannot be read.
    /// </summary>
    private string PriorLabel()
    {
        try { return _pointer.Read() ?? BaselineVersionLabel; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return BaselineVersionLabel;
        }
    }

    /// <summary>
    /// Close out a resumed attempt in the history. The latest unfinished Started line is only used
    /// when it belongs to the same release sequence; otherwise the attempt id is resolved from the
    /// accepted sequence, and a Finished line is written only if that attempt is not already
    /// finished, so no attempt is terminated twice.
    /// </summary>
    private void CloseHistoryOnResume(JournalRecord last, string outcome, string reason)
    {
        var sibling = _history.LatestUnfinishedStart();
        // An open Started line for another sequence belongs to another attempt and must not be
        // closed with this outcome.
        if (sibling is not null && sibling.Seq != last.ReleaseSequence)
            sibling = null;

        string attemptId = sibling?.Id ?? ApplyHistoryWriter.ResolveAttemptId(
            _config.Paths.AcceptedSequencePath, last.ReleaseSequence);

        // A matching open Started line is always closed; an id resolved from the accepted sequence
        // gets a Finished line only once.
        if (sibling is not null || !_history.HasFinished(attemptId))
            _history.Finished(attemptId, last.ReleaseSequence, sibling?.From, last.Version, outcome, reason);
    }
}
