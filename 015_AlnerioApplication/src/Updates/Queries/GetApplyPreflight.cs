/*
 * Declares a parameterless query and its result record, which bundles staged release, open shifts,
 * ticket count, recent terminals and executor status with a measurement time.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Updates.Queries;

public sealed record RecentTerminalDto(Guid Id, string Name, string? AppVersion, DateTime? LastSeenAt);

public sealed record ApplyPreflightDto(
    StagedReleaseDto? Staged,
    IReadOnlyList<OpenShiftDto> OpenShifts,
    int OpenTickets,
    IReadOnlyList<RecentTerminalDto> RecentTerminals,
    bool? ExecutorRunning,
    DateTime MeasuredAt);

/// <summary>The measured safety state behind the Apply-update gate. Read-only aggregate.</summary>
public sealed record GetApplyPreflightQuery : IRequest<ApplyPreflightDto>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation, so the permission string is visible only through
    /// IRequirePermission, not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "updates:manage";
}
