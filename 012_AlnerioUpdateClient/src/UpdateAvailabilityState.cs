using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// ADR-053 — the signed "update available" notice received inside the
/// check-in login stream. A plain immutable record.
/// </summary>
public sealed record AvailableUpdate(
    string Version,
    long ReleaseSequence,
    string Kind,
    DateTimeOffset NoticedAt);

/// <summary>
/// Process-wide holder for the most recent signed "update available" notice (ADR-053).
/// Singleton-registered; the bearer-protected status endpoint exposes it as a passive marker next
/// to the imb signature (ADR-063 §6). Never downloads, stages, restarts, or touches any
/// update component.
/// </summary>
public sealed class UpdateAvailabilityState : IUpdateNotifier
{
    /// <summary>
    /// A single lock guards _current, so a reader never sees a notice while a replacing write is
    /// still in progress.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _clock;
    private AvailableUpdate? _current;

    public UpdateAvailabilityState(Func<DateTimeOffset>? clock = null)
    {
        // The clock is injectable so tests can fix NoticedAt; by default it is UTC now.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The most recent notice, or null when none was seen (inside the login stream or via
    /// the out-of-band path).</summary>
    public AvailableUpdate? Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public void NotifyUpdateAvailable(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var notice = new AvailableUpdate(manifest.Version, manifest.ReleaseSequence, manifest.Kind, _clock());
        // Building the notice outside the lock keeps the clock call out of the critical section.
        lock (_gate)
        {
            // Keep the higher release probe.
            if (_current is null || notice.ReleaseSequence >= _current.ReleaseSequence)
            {
                // An equal sequence also replaces the stored notice, so a repeated notice
                // refreshes NoticedAt; a lower one never overwrites a higher one.
                _current = notice;
            }
        }
    }
}
