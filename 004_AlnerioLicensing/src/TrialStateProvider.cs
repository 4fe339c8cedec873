using Microsoft.Extensions.Logging;

namespace Alnerio.Licensing;

public sealed class TrialStateProvider(
    Func<LicenseValidationResult> currentLicense,
    ProvisionalStateStore provisional,
    ClockHighWaterMarkStore clock,
    TrialOptions options,
    ILogger<TrialStateProvider> logger,
    Func<DateTime>? utcNow = null)
{
    private readonly object _refreshLock = new();
    private bool _clockDegradedLogged;
    private DateTime? _knownStart;
    private SalesAuthorizationSnapshot _current = new(SalesAuthorizationState.Allowed, SalesBlockReasons.Ok, null, null, 0, TrialWarningLevel.None);
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);

    public SalesAuthorizationSnapshot Current => _current;

    /// <summary>
    /// Recompute the sales gate only when a deadline may have been crossed.
    /// </summary>
    public void EnsureFresh()
    {
        // This is a lock-free fast path. _current is a reference, so the read is atomic and at
        // worst one refresh late.
        var next = _current.NextTransitionUtc;
        if (next is null || _utcNow() < next.Value)
        {
            return;
        }
        lock (_refreshLock)
        {
            // Recheck under the lock, so concurrent callers past the deadline trigger only one
            // refresh.
            next = _current.NextTransitionUtc;
            if (next is null || _utcNow() < next.Value)
            {
                return;
            }
            Refresh();
        }
    }

    /// <summary>
    /// Recompute the sales gate from the global clock high-water mark.
    /// </summary>
    public SalesAuthorizationSnapshot Refresh()
    {
        lock (_refreshLock)
        {
            return RefreshCore();
        }
    }

    private SalesAuthorizationSnapshot RefreshCore()
    {
        var now = _utcNow();
        DateTime mark;
        try
        {
            mark = clock.Observe(now);
        }
        catch (Exception ex)
        {
            // Degraded: treat now as the mark (rollback is undetectable until the store recovers).
            mark = now;
            // The warning is logged once per instance, so a persistent store failure does not
            // flood the log.
            if (!_clockDegradedLogged)
            {
                _clockDegradedLogged = true;
                logger.LogWarning(ex, "Clock high-water mark store unavailable; rollback protection degraded (treating now as the mark)");
            }
        }
        DateTime? start;
        try
        {
            start = provisional.Read();
        }
        catch (Exception ex)
        {
            start = null;
            logger.LogWarning(ex, "Provisional state store unavailable; treating provisional start as unset");
        }
        // The provisional start can only move earlier while running. A later or vanished file
        // value is replaced by the earliest start already seen.
        start = KeepEarliestKnown(start);
        // The license delegate is called on every refresh, so license changes show up without a
        // restart.
        var snapshot = SalesAuthorizationEngine.Evaluate(currentLicense(), start, mark, now, options);
        _current = snapshot;
        logger.LogInformation("Sales authorization: {State} ({Reason}), {Days}d remaining", snapshot.State, snapshot.ReasonCode, snapshot.DaysRemaining);
        return snapshot;
    }

    /// <summary>
    /// AT-08 / AT-10: called only when the owner initializes the system, with the
    /// first setup timestamp.
    /// </summary>
    public void MarkOwnerSetupComplete()
    {
        lock (_refreshLock)
        {
            try
            {
                // The start already seen in memory is preferred over now, so a lost file cannot
                // restart the period from the setup call.
                provisional.InitializeIfAbsent(_knownStart ?? _utcNow());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to record provisional start; will retry on next refresh");
            }
            // The lock is reentrant, so Refresh can run while this method holds it.
            Refresh();
        }
    }

    public DateTime? ReadProvisionalStart() => provisional.Read();

    /// <summary>
    /// Re-anchor: the server's start-up trial-anchor guardian rewrites the provisional start
    /// from the copy its policy keeps.
    /// </summary>
    public void ReanchorProvisionalStart(DateTime startUtc)
    {
        lock (_refreshLock)
        {
            provisional.Overwrite(startUtc);
            // Set together with the file under the lock, so KeepEarliestKnown does not restore the
            // old start over an intentional later one.
            _knownStart = startUtc;
        }
    }

    private DateTime? KeepEarliestKnown(DateTime? fromFile)
    {
        var known = _knownStart;
        // A file value equal to or earlier than the known one is accepted and becomes the new
        // known start.
        if (known is null || (fromFile is not null && fromFile.Value <= known.Value))
        {
            _knownStart = fromFile ?? known;
            return fromFile;
        }
        logger.LogWarning("trial.state {Problem} while running; restoring the provisional start {KnownStartUtc:o}",
            fromFile is null ? "disappeared or became unreadable" : $"moved later ({fromFile.Value:o})", known.Value);
        try
        {
            // If the rewrite fails, the in-memory start still governs until the store recovers.
            provisional.Overwrite(known.Value);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to restore trial.state; using the in-memory provisional start");
        }
        return known;
    }

    /// <summary>
    /// The server anchored time on a validation response that exceeded the local
    /// clock (and so was rejected locally): move the high-water mark to the anchor
    /// once, then let the refresh replay the license validity against it.
    /// </summary>
    public void AcceptTimeAnchor(DateTime anchorUtc)
    {
        try
        {
            // A failed reset still refreshes, using whatever mark the store currently holds.
            clock.ResetTo(anchorUtc);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to reset clock high-water mark; will retry on next refresh");
        }
        Refresh();
    }
}
