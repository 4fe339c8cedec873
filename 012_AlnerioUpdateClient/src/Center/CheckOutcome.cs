using Alnerio.Update.Client.History;

namespace Alnerio.Update.Client.Center;

/// <summary>
/// The structured outcome of an explicit, manual "Check for updates" request (spec §11.3) — still
/// only a discovery and manifest verification, never an artifact download or a target-directory
/// mutation.
/// </summary>
public enum CheckOutcome
{
    /// <summary>
    /// Also the fallback the coordinator uses for any outcome it does not map.
    /// </summary>
    CannotReach,
    UpToDate,
    Staged,
    /// <summary>
    /// The licence lacks updates, so nothing was staged.
    /// </summary>
    LicenceRequired,

    /// <summary>Retry budget exhaustion is itself a local outcome distinct from a version skip (spec §7.1).</summary>
    RetryExhausted,

    /// <summary>The release was refused before it was staged (spec §9.2, §11.3). This is separate from
    /// <see cref="CannotReach"/> and <see cref="UpToDate"/>.</summary>
    StageRejected,

    /// <summary>The verified target is already in place, and its attempt is still waiting to finish
    /// (spec §11.3). The surface keeps showing "restart to finish".</summary>
    PendingRestart,
}
