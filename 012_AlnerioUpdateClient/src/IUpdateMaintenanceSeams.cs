using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// What an update run needs to know about the product's licence (spec §3.2 · License, §11.8). Kept
/// as a seam so the run lane does not depend on each product's entitlement model.
/// </summary>
public interface IUpdateEntitlements
{
    /// <summary>
    /// Feature-update eligibility only; the identifier the host maps is
    /// UpdateEntitlements.FeatureUpdates.
    /// </summary>
    bool AllowsFeatureUpdates();
}

/// <summary>
/// The update-related entitlement identifier the host feeds <see cref="IUpdateEntitlements"/>
/// (spec §11.8). Kept as named constants so the host adapters and tests share the exact string.
/// </summary>
public static class UpdateEntitlements
{
    /// <summary>Eligibility for feature updates (spec §11.8 · <c>updates.feature</c>).</summary>
    public const string FeatureUpdates = "updates.feature";
}

/// <summary>
/// The advisory notification seam (spec §11.5).
/// </summary>
public interface IUpdateNotifier
{
    /// <summary>
    /// Advisory only; the orchestrator's NotifyOnly decision must never execute the update.
    /// </summary>
    void NotifyUpdateAvailable(UpdateManifest manifest);
}

/// <summary>
/// A backup hook run before an update is triggered (spec §11.7).
/// </summary>
public interface IUpdateBackup
{
    /// <summary>
    /// A false result means no backup exists, and the apply reports BackupFailed instead of
    /// triggering.
    /// </summary>
    Task<bool> TryBackupAsync(CancellationToken ct);
}

/// <summary>
/// Persistence of the highest manifest release sequence the local trigger authority accepted
/// (spec §3.1, §4 · <c>ReadTriggered</c>/<c>RecordTrigger</c>), so a stale or replayed request can
/// be rejected (security §14.3).
/// </summary>
public interface IAcceptedSequenceStore
{
    /// <summary>Returns the latest accepted release sequence together with the count of accepted
    /// triggers.</summary>
    (long ReleaseSequence, int Triggered) ReadTriggered();

    /// <summary>
    /// Raises the highest accepted sequence; a request at or below it counts as stale or replayed.
    /// </summary>
    void RecordTrigger(long sequence);
}

/// <summary>Requests a controlled application stop after a manual update is accepted, so the
/// restore-or-block decision (spec §7.3–§7.5) is made on the restarted bootstrap and not inside
/// this session (spec §11.4).</summary>
public interface IApplicationStopper
{
    /// <summary>Begins a graceful, non-blocking application shutdown.</summary>
    void Stop();
}
