namespace Alnerio.Update.Client.Center;

/// <summary>Result of an explicit operator apply-staged.</summary>
public sealed record ApplyStagedResult(ApplyStagedStatus Status, string? AttemptId, string? Detail, StagedUpdate? Staged);

/// <summary>Metadata-only facts about the currently staged, not-yet-applied update.</summary>
public sealed record StagedReleaseInfo(string Version, long ReleaseSequence, string Kind, long ArtifactLength, DateTimeOffset PublishedAt);

/// <summary>Operator-facing summary of the update state.</summary>
public sealed record UpdateCenterSnapshot(
    UpdateCenterState State,
    string CurrentVersion,
    DateTimeOffset? LastCheckAt,
    string? LastCheckDetail,
    StagedReleaseInfo? Staged,
    string? PendingAttemptId,
    int CheckIntervalMinutes,
    int MaintenanceWindowHour);

/// <summary>Thrown when an update run is already in progress (single-flight).</summary>
public sealed class UpdateRunInProgressException : Exception
{
    /// <summary>
    /// The fixed message lets callers tell a single-flight rejection apart from a real failure.
    /// </summary>
    public UpdateRunInProgressException()
        : base("another update run is in progress")
    {
    }
}

/// <summary>Outcome of a scheduled run request.</summary>
public sealed record ScheduledRunResult(bool Skipped, UpdateRunResult? Result);
