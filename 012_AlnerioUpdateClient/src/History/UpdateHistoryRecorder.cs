using Alnerio.Update.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Update.Client.History;

/// <summary>
/// The single place that decides "which attempt is one session/release — append at most one
/// record" and "what trigger wording the operator sees". Every append is fail-soft: observability
/// must not break the update action that triggered it (the caller still gets the result, a warning
/// is logged). Idempotence: one record per (event kind, release sequence) per process lifetime.
/// </summary>
public sealed class UpdateHistoryRecorder
{
    private readonly IUpdateHistorySink _sink;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<string> _currentVersion;
    private readonly ILogger _logger;

    /// <summary>
    /// Each guard holds the last release sequence recorded for its event kind; zero until the first
    /// record.
    /// </summary>
    private long _stagedLoggedSeq;
    private long _deferredLoggedSeq;
    private long _licenceLoggedSeq;
    private long _exhaustedLoggedSeq;
    /// <summary>
    /// Null until the first keyed check, so the first call always records.
    /// </summary>
    private string? _lastCheckedKey;

    /// <summary>
    /// Append is best-effort: store/serialize/filesystem failures are logged and swallowed
    /// (fail-soft), so this can never break a check/apply that already produced its result.
    /// </summary>
    /// <param name="currentVersion">current host version — taken as a function so update history
    /// stays testable without constructing a full host.</param>
    public UpdateHistoryRecorder(IUpdateHistorySink sink, Func<DateTimeOffset> clock,
        Func<string> currentVersion, ILogger? logger = null)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>An update was detected and staged (System, once per release sequence per process).</summary>
    public void RecordStaged(UpdateManifest manifest, string attemptId)
    {
        // Only a change of release sequence lets a record through; going back to an earlier
        // sequence after another one records it again.
        if (!FirstForSequence(ref _stagedLoggedSeq, manifest))
        {
            return;
        }

        Append(Event(attemptId, "Staged", manifest, UpdateActor.System, null));
    }

    /// <summary>Not in maintenance window — apply deferred (System, once per release sequence).</summary>
    public void RecordDeferred(UpdateManifest manifest, string attemptId, string? reason)
    {
        if (!FirstForSequence(ref _deferredLoggedSeq, manifest))
        {
            return;
        }

        Append(Event(attemptId, "Deferred", manifest, UpdateActor.System, reason));
    }

    /// <summary>Licence denied on a Signed update — needs a signed licence (System, once per release sequence).</summary>
    public void RecordLicenceRequired(UpdateManifest manifest, string attemptId)
    {
        if (!FirstForSequence(ref _licenceLoggedSeq, manifest))
        {
            return;
        }

        Append(Event(attemptId, "LicenceRequired", manifest, UpdateActor.System, null));
    }

    /// <summary>Apply retry schedule gave up (System, once per release sequence).</summary>
    public void RecordRetryExhausted(UpdateManifest manifest, string attemptId, string? detail)
    {
        if (!FirstForSequence(ref _exhaustedLoggedSeq, manifest))
        {
            return;
        }

        Append(Event(attemptId, "RetryExhausted", manifest, UpdateActor.System, detail));
    }

    /// <summary>
    /// Triggered by the named actor. Always appended (an attempt also triggered later by the
    /// scheduler shows both entries with their actors and timestamps).
    /// </summary>
    public void RecordTriggered(UpdateManifest manifest, string attemptId, UpdateActor actor, string? detail)
    {
        // No sequence guard here: repeated triggers, by an operator and then by the scheduler,
        // each get their own record.
        Append(Event(attemptId, "Triggered", manifest, actor, detail));
    }

    /// <summary>
    /// The "last update check" record (system, metadata read only). Unique id per tick
    /// (unix seconds) so the store keeps every check.
    /// </summary>
    public void RecordChecked(string? detail)
    {
        // A single clock read feeds both the id and At, so they always agree.
        var at = _clock();
        Append(new UpdateHistoryEvent(
            Id: $"check-{at.ToUnixTimeSeconds()}",
            At: at,
            Event: "Checked",
            Seq: 0,
            FromVersion: _currentVersion(),
            ToVersion: null,
            Kind: null,
            Actor: UpdateActor.System,
            Detail: detail));
    }

    /// <summary>Record the check only when its key changed since the last recorded check.</summary>
    public void RecordCheckedIfChanged(string key, string? detail)
    {
        if (string.Equals(_lastCheckedKey, key, StringComparison.Ordinal))
        {
            return;
        }

        // The key is stored before appending, so a failed append is not retried for the same key.
        _lastCheckedKey = key;
        RecordChecked(detail);
    }

    private static bool FirstForSequence(ref long guard, UpdateManifest manifest)
    {
        // Compares only the sequence; any manifest with the same ReleaseSequence counts as already
        // recorded, whatever its version.
        if (guard == manifest.ReleaseSequence)
        {
            return false;
        }

        guard = manifest.ReleaseSequence;
        return true;
    }

    private UpdateHistoryEvent Event(string id, string evt, UpdateManifest m, UpdateActor actor, string? detail) =>
        new(Id: id,
            At: _clock(),
            Event: evt,
            Seq: m.ReleaseSequence,
            FromVersion: _currentVersion(),
            ToVersion: m.Version,
            Kind: m.Kind,
            Actor: actor,
            Detail: detail);

    private void Append(UpdateHistoryEvent evt)
    {
        try
        {
            // Every sink exception is caught here, so no Record method ever throws to its caller.
            _sink.Append(evt);
        }
        catch (Exception ex)
        {
            // Observability must not fail the action.
            _logger.LogWarning(ex, "Update history append failed for {Id}/{Event}", evt.Id, evt.Event);
        }
    }
}
