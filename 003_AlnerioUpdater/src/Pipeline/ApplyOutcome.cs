namespace Alnerio.Updater.Pipeline;

/// <summary>The result of one pass of the apply pipeline.</summary>
public enum ApplyOutcome
{
    /// <summary>The update was applied and committed.</summary>
    Committed,

    /// <summary>The update was already applied.</summary>
    AlreadyApplied,

    /// <summary>The update is not known.</summary>
    UnknownUpdate,

    /// <summary>The update failed verification.</summary>
    VerificationFailed,

    /// <summary>No recent backup was found.</summary>
    BackupMissing,

    /// <summary>The service could not be stopped.</summary>
    StopFailed,

    /// <summary>The update was rolled back.</summary>
    RolledBack,

    /// <summary>The update was quarantined.</summary>
    Quarantined,

    /// <summary>There was nothing to do.</summary>
    Idle
}
