namespace Alnerio.Updater.Core.State;

/// <summary>
/// Durable lifecycle state of a staged update, persisted in
/// <c>update-journal.log</c> and driven by
/// <see cref="Alnerio.Updater.Core.State.UpdateStateMachine"/>.
/// </summary>
public enum UpdateState
{
    /// <summary>Package downloaded to staging; nothing applied yet.</summary>
    Downloaded,

    /// <summary>Signature, digest, version, and sequence checks passed.</summary>
    Verified,

    /// <summary>Update bytes handed to the platform applier.</summary>
    HandedOff,

    /// <summary>In-place file replacement in progress.</summary>
    Applying,

    /// <summary>New payload booted successfully; not yet committed.</summary>
    BootVerified,

    /// <summary>Terminal: payload booted and the update was committed.</summary>
    Committed,

    /// <summary>Terminal: install failed cleanly.</summary>
    Failed,

    /// <summary>Terminal: payload/backup corrupt or rollback pinned; never silently installed.</summary>
    Quarantined,
}
