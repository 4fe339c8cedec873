using Alnerio.Update.Client.History;
using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// How the orchestrator acts on a verified manifest.
/// </summary>
public enum UpdateDecision
{
    /// <summary>Already on it — take no action.</summary>
    Skip,

    /// <summary>Verified and newer — fetch, stage, and trigger per <see cref="TriggerMode"/>.</summary>
    Apply,

    /// <summary>Notify, never execute.</summary>
    NotifyOnly,
}

/// <summary>
/// When a verified manifest may acquire the artifact and write the local trigger (spec §11.4).
/// </summary>
public enum TriggerMode
{
    /// <summary>The shipped default: fetch and stage, then leave execution to the maintenance window.</summary>
    Scheduled,

    /// <summary>A user chose an immediate apply.</summary>
    Manual,
}

/// <summary>The orchestrator's result before the two-phase boundary.</summary>
public enum UpdateGateStatus
{
    /// <summary>This release was locally skip-committed; nothing is fetched or triggered.</summary>
    SkipCommitted,

    /// <summary>The persistent retry budget is exhausted for this release (spec §7.1). Reported
    /// before any download, staging, or trigger attempt.</summary>
    RetryBudgetExhausted,

    /// <summary>Fetch and stage, then trigger per <see cref="TriggerMode"/>.</summary>
    Eligible,
}

/// <summary>The result of staging a verified artifact.</summary>
public enum StageStatus
{
    /// <summary>
    /// Only Staged lets the flow go on to the trigger phase.
    /// </summary>
    Staged,
    /// <summary>
    /// The staging area is in use by another attempt.
    /// </summary>
    Busy,
    InsufficientDisk,
    Rejected,
}

/// <summary>The result of writing the local trigger for a staged release.</summary>
public enum TriggerStatus
{
    /// <summary>
    /// The caller's coordinator maps the matching run outcome to Applying.
    /// </summary>
    Triggered,
    /// <summary>
    /// Staged, but execution is left to the maintenance window.
    /// </summary>
    Deferred,
    /// <summary>
    /// Mapped to Staged on the surface, because the artifact stays staged.
    /// </summary>
    Aborted,
}

/// <summary>
/// Coarse user-safe outcome of the signing-certificate key-set relay (spec §10.3).
/// </summary>
public enum KeySetRelayOutcome
{
    /// <summary>There is nothing to publish.</summary>
    NotPublished,

    /// <summary>Already relayed or recorded; nothing to do.</summary>
    UpToDate,

    /// <summary>A signed key-set record was relayed.</summary>
    Relayed,

    /// <summary>The receiving service rejected the record.</summary>
    Rejected,

    /// <summary>The receiving service could not be reached.</summary>
    Unavailable,
}
