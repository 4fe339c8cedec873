namespace Alnerio.Application.Updates;

/// <summary>
/// One attempt shaped for the Update Center history — the persisted
/// deployment fields plus the joined executor-run outcome and its
/// bounded phase timeline. Id is the deployment id; Seq the storage
/// sequence of the attempt.
/// </summary>
public sealed record UpdateAttemptDto(
    string Id,
    long Seq,
    DateTimeOffset At,
    string FromVersion,
    string ToVersion,
    string Kind,
    UpdateActorDto Actor,
    string Outcome,
    string? Detail,
    string? ExecutorOutcome,
    bool ExecutorHistoryAvailable,
    IReadOnlyList<UpdateAttemptStepDto> Timeline);

/// <summary>One page of the history feed plus the env-only
/// last-check derivation (off-host is silence; a network failure is an
/// unknown marker with its redacted detail).</summary>
public sealed record UpdateHistoryPageDto(
    IReadOnlyList<UpdateAttemptDto> Items,
    int TotalCount,
    int Page,
    int PageSize,
    bool HistoryAvailable,
    bool ExecutorHistoryAvailable,
    DateTimeOffset? LastCheckAt,
    string? LastCheckDetail);
