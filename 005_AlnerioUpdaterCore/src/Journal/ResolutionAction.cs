namespace Alnerio.Updater.Core.Journal;

/// <summary>
/// The outcome of <see cref="UpdateJournal.Resolve"/> — what the recovery
/// driver should do next based on the last durable journal state.
/// </summary>
public enum ResolutionAction
{
    /// <summary>
    /// No action needed. The journal represents a clean (terminal or empty)
    /// state, including <see cref="State.UpdateState.Committed"/> and
    /// <see cref="State.UpdateState.Failed"/>.
    /// </summary>
    None,

    /// <summary>
    /// Resume from the last durable state.
    /// <para>
    /// Applies when the last durable state is
    /// <see cref="State.UpdateState.Downloaded"/>,
    /// <see cref="State.UpdateState.Verified"/>, or
    /// <see cref="State.UpdateState.HandedOff"/>.
    /// </para>
    /// </summary>
    Resume,

    /// <summary>
    /// Commit the pending update — the new payload booted.
    /// <para>
    /// Applies when the last durable state is
    /// <see cref="State.UpdateState.BootVerified"/>.
    /// </para>
    /// </summary>
    Commit,

    /// <summary>
    /// Restore the backup — an in-place install was interrupted mid-write.
    /// <para>
    /// Applies when the last durable state is
    /// <see cref="State.UpdateState.Applying"/>.
    /// </para>
    /// </summary>
    Restore,

    /// <summary>
    /// Quarantine the incoming payload.
    /// <para>
    /// Applies when the last durable state is
    /// <see cref="State.UpdateState.Quarantined"/> or unknown,
    /// or when the journal is corrupt or unreadable.
    /// The caller must NOT install this payload.
    /// </para>
    /// </summary>
    Quarantine,
}
