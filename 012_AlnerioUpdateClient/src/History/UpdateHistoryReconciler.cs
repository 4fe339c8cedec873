using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Update.Client.History;

/// <summary>
/// Startup reconcile — the recorder-crash gap: the Executor writes update-history.json itself, so
/// when a service update has already succeeded/been rolled back while the Client process was down,
/// the Triggered record would otherwise dangle forever. For the newest attempt that has a Triggered
/// but no terminal event the recorder wrote, derive the outcome and append it (with its ORIGINAL
/// seq/from/to, Actor=System) — idempotent and fail-soft (disk/corrupt/locked history must not
/// crash startup; failures logged once then quiet).
/// </summary>
public sealed class UpdateHistoryReconciler
{
    private readonly UpdateHistoryReader _reader;
    private readonly IUpdateHistorySink _sink;
    private readonly Func<string> _currentVersion;
    private readonly Func<long> _committedSequence;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by attempt id, so a failure is warned about once per attempt per process and repeats
    /// stay quiet.
    /// </summary>
    private readonly HashSet<string> _failedOnce = new(StringComparer.Ordinal);
    /// <summary>
    /// A broken reader would fail on every startup call; this keeps that warning to a single entry.
    /// </summary>
    private bool _readerFailureLogged;

    /// <summary>
    /// currentVersion/committedSequence are injected so reconcile is testable without a running update host.
    /// </summary>
    public UpdateHistoryReconciler(
        UpdateHistoryReader reader,
        IUpdateHistorySink sink,
        Func<string> currentVersion,
        Func<long> committedSequence,   // committed manifest sequence marker — the exactly-once key against local version
        Func<DateTimeOffset>? clock = null,
        ILogger? logger = null)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        _committedSequence = committedSequence ?? throw new ArgumentNullException(nameof(committedSequence));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Append (at most once per attempt id per process) the terminal event the recorder itself
    /// crashed before writing. Safe to call on every startup.
    /// </summary>
    public void Reconcile()
    {
        UpdateAttempt? attempt;
        try
        {
            // Any exception here, such as a locked, missing or corrupt history file, skips
            // reconcile rather than failing startup.
            attempt = _reader.LatestTriggeredWithoutOutcome();
        }
        catch (Exception ex)
        {
            if (!_readerFailureLogged)
            {
                _readerFailureLogged = true;
                _logger.LogWarning(ex, "History reconcile skipped: reader failed (logged once)");
            }

            return;
        }

        // Null means no Triggered attempt is waiting for an outcome, so there is nothing to
        // append.
        if (attempt is null)
        {
            return;
        }

        try
        {
            // Derive the missing terminal event — explicit outcome wins; otherwise the version truth
            // decides (running == target & committed sequence ≥ this one ⇒ applied; running == target
            // but no attempt evidence at all ⇒ cannot disprove; anything else ⇒ attempt still pending).
            string? evt = null;
            string? outcome = null;
            // An outcome written by the executor is used ahead of any version inference, including
            // a rollback while the running version still matches.
            if (attempt.ExecutorOutcome is not null)
            {
                evt = OutcomeToEvent(UpdateHistoryReader.MapExecutorOutcome(attempt.ExecutorOutcome));
                outcome = attempt.Detail;
            }
            else if (VersionsMatch(_currentVersion(), attempt.ToVersion))
            {
                // Applied only when the committed sequence has reached this attempt, e.g.
                // committed 42 against Seq 41 or 42; with 40 the attempt may not have committed
                // yet.
                if (_committedSequence() >= attempt.Seq)
                {
                    evt = "Applied";
                }
                else if (!_reader.ExecutorHistoryExists())
                {
                    // Running the target version without local attempt evidence: cannot prove the
                    // update failed, so record only that we cannot disprove it succeeded.
                    evt = "Applied";
                    outcome = "inferred (updater service history unavailable)";
                }
            }

            // "Triggered" comes from an executor outcome that maps to no terminal event; appending
            // it would duplicate the existing Triggered record.
            if (evt is null || evt == "Triggered")
            {
                return; // already terminal, evidence still pending, or nothing to synthesize.
            }

            // Seq, versions and kind come from the attempt, not the current state, so the new
            // record pairs with its Triggered entry; Actor is System because no operator made this
            // call.
            _sink.Append(new UpdateHistoryEvent(
                Id: attempt.Id,
                At: _clock(),
                Event: evt,
                Seq: attempt.Seq,
                FromVersion: attempt.FromVersion,
                ToVersion: attempt.ToVersion,
                Kind: attempt.Kind,
                Actor: UpdateActor.System,
                Detail: outcome));

            _logger.LogInformation("Update history: attempt {Id} reconciled as {Event}", attempt.Id, evt);
        }
        catch (Exception ex)
        {
            // Add returns false for an id already seen, so only the first failure per attempt is
            // logged.
            if (_failedOnce.Add(attempt.Id))
            {
                _logger.LogWarning(ex, "Update history reconcile failed for attempt {Id} (logged once)", attempt.Id);
            }
        }
    }

    /// <summary>
    /// build-metadata-insensitive version comparison (X.Y.Z == X.Y.Z+sha) — everything after '+'
    /// is ignored on both sides.
    /// </summary>
    public static bool VersionsMatch(string? running, string? target)
    {
        static string Core(string v)
        {
            // Only the first '+' counts: "1.2.3+abc" and "1.2.3" both reduce to "1.2.3".
            var plus = v.IndexOf('+');
            return plus < 0 ? v : v[..plus];
        }

        // Null or whitespace on either side never matches, so a missing version cannot count as
        // "running the target".
        return !string.IsNullOrWhiteSpace(running)
               && !string.IsNullOrWhiteSpace(target)
               && string.Equals(Core(running!), Core(target!), StringComparison.Ordinal);
    }

    private static string OutcomeToEvent(UpdateAttemptOutcome outcome) => outcome switch
    {
        UpdateAttemptOutcome.Applied => "Applied",
        UpdateAttemptOutcome.RolledBack => "RolledBack",
        UpdateAttemptOutcome.VerificationFailed => "VerificationFailed",
        UpdateAttemptOutcome.BackupMissing => "BackupMissing",
        UpdateAttemptOutcome.StopFailed => "StopFailed",
        UpdateAttemptOutcome.Quarantined => "Quarantined",
        UpdateAttemptOutcome.UnknownUpdate => "UnknownUpdate",
        _ => "Triggered",
    };
}
