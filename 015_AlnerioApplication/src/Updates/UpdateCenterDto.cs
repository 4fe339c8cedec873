using System.Text.Json;

namespace Alnerio.Application.Updates;

/// <summary>
/// Outcome of an explicit check-for-update. Outcome is one of the
/// check-outcome tags (update-available / up-to-date / check-failed /
/// expired / revoked / disabled).
/// </summary>
public sealed record CheckResultDto(
    UpdateCenterStateDto State,
    string Outcome,
    string? Detail,
    StagedReleaseDto? Staged);

/// <summary>Outcome of an explicit apply-now — the persisted attempt's
/// id.</summary>
public sealed record ApplyNowResultDto(string AttemptId);

/// <summary>A 409 from a mutation route carrying a machine-readable
/// code — NOTHING_STAGED / STALE_RELEASE / EXECUTOR_UNAVAILABLE /
/// RUN_IN_PROGRESS / RETRY_EXHAUSTED / LICENCE_REQUIRED /
/// BACKUP_FAILED / UPDATER_DISABLED.</summary>
public sealed class UpdateConflictException : Exception
{
    /// <summary>
    /// Machine-readable codes carried on a 409; they are compared as exact strings, so renaming a
    /// value breaks any client matching on it.
    /// </summary>
    public const string NothingStaged = "NOTHING_STAGED";
    public const string StaleRelease = "STALE_RELEASE";
    public const string ExecutorUnavailable = "EXECUTOR_UNAVAILABLE";
    public const string RunInProgress = "RUN_IN_PROGRESS";
    public const string RetryExhausted = "RETRY_EXHAUSTED";
    public const string LicenceRequired = "LICENCE_REQUIRED";
    public const string BackupFailed = "BACKUP_FAILED";
    public const string UpdaterDisabled = "UPDATER_DISABLED";

    /// <summary>
    /// The code is not validated against the constants above, so any string passes through as Code.
    /// </summary>
    public UpdateConflictException(string code, string message) : base(message) => Code = code;

    /// <summary>
    /// Fixed at construction and separate from Message, so handlers can branch on it without
    /// parsing text.
    /// </summary>
    public string Code { get; }
}
