namespace Alnerio.Update.Client.History;

/// <summary>
/// Client-side outcome of a verified update attempt before and during the maintenance boundary.
/// </summary>
public enum UpdateAttemptOutcome
{
    Staged,
    Deferred,
    Triggered,
    Applied,
    RolledBack,
    VerificationFailed,
    BackupMissing,
    StopFailed,
    Quarantined,
    UnknownUpdate,
    LicenceRequired,
    RetryExhausted,
    /// <summary>
    /// Fallback when a recorded outcome cannot be classified.
    /// </summary>
    Unknown,
}

/// <summary>
/// Which side reported an attempt step.
/// </summary>
public enum UpdateAttemptStepSource
{
    Server,
    Executor,
}

/// <summary>Exact machine names for client audit and diagnostics consumers.</summary>
public static class UpdateHistoryEvents
{
    /// <summary>
    /// Each value equals its member name; consumers compare against these exact strings, so
    /// renaming a member changes the wire name.
    /// </summary>
    public const string Checked = nameof(Checked);
    public const string Staged = nameof(Staged);
    public const string Deferred = nameof(Deferred);
    public const string Triggered = nameof(Triggered);
    public const string LicenceRequired = nameof(LicenceRequired);
    public const string RetryExhausted = nameof(RetryExhausted);
    public const string Applied = nameof(Applied);
    public const string RolledBack = nameof(RolledBack);
    public const string VerificationFailed = nameof(VerificationFailed);
    public const string BackupMissing = nameof(BackupMissing);
    public const string StopFailed = nameof(StopFailed);
    public const string Quarantined = nameof(Quarantined);
    public const string UnknownUpdate = nameof(UnknownUpdate);
}

/// <summary>
/// The local update history sink.
/// </summary>
public interface IUpdateHistorySink { void Append(UpdateHistoryEvent evt); }
