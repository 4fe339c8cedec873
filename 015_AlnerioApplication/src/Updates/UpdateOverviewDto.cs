namespace Alnerio.Application.Updates;

/// <summary>
/// Overview of the server's software-update state: the running build, the
/// update-center state, the last check, the staged release (if any), the
/// pending attempt and the update schedule settings.
/// </summary>
public sealed record UpdateOverviewDto(
    string ServerVersion,
    string BuildDate,
    UpdateCenterStateDto State,
    DateTimeOffset? LastCheckAt,
    string? LastCheckDetail,
    StagedReleaseDto? Staged,
    string? PendingAttemptId,
    bool? ExecutorRunning,
    bool HistoryAvailable,
    int CheckIntervalMinutes,
    int MaintenanceWindowHour,
    string TerminalPayloadVersion);
