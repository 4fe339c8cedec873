using Alnerio.Update.Client.History;

namespace Alnerio.Update.Client.Center;

/// <summary>
/// The structured outcome of a user's explicit "apply now" request for a previously staged version
/// (spec §11.4), reported before the client lets the host close. A manual apply is bound by every
/// ordinary safeguard (spec §7.1, §7.3, §11.8) — exhausted budget, an unmet licence, or a
/// missing backup is reported here, not triggered.
/// </summary>
public enum ApplyStagedStatus
{
    /// <summary>
    /// The only status that makes the coordinator stop the host.
    /// </summary>
    Triggered,

    /// <summary>A verified attempt awaiting the executor; advisory to the surface (spec §4.2).</summary>
    AlreadyPending,

    /// <summary>
    /// Nothing is staged to apply.
    /// </summary>
    NothingStaged,
    /// <summary>
    /// The requested release sequence no longer matches the staged release.
    /// </summary>
    StaleRelease,

    /// <summary>Retry budget used up for this release (spec §7.1).</summary>
    RetryExhausted,

    /// <summary>The product's licence does not include updates (spec §11.8).</summary>
    LicenceRequired,

    /// <summary>No backup could be made before the trigger, so the trigger is refused.</summary>
    BackupFailed,
}
