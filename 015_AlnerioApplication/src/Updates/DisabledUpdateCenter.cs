using System.Reflection;

namespace Alnerio.Application.Updates;

/// <summary>
/// The no-op <see cref="IUpdateCenter"/> served when the embedded updater is off: read queries return
/// inert values and the write paths throw a conflict. A host with the feature on registers a real
/// center in its place.
/// </summary>
public sealed class DisabledUpdateCenter : IUpdateCenter
{
    private const string DisabledMessage = "The updater is disabled on this installation.";

    private static string Version
    {
        get
        {
            var info = typeof(DisabledUpdateCenter).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var file = typeof(DisabledUpdateCenter).Assembly
                .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            // The informational version is preferred and the file version is the fallback. When
            // neither attribute is present the version is reported as "0.0.0".
            return info ?? file ?? "0.0.0";
        }
    }

    /// <summary>
    /// Reports the running version with the Disabled state, and gives no channel, release or
    /// progress data.
    /// </summary>
    public UpdateOverviewDto Overview() => new(
        Version, "", UpdateCenterStateDto.Disabled,
        null, null, null, null,
        null, false, 0, 0,
        null);

    /// <summary>
    /// Returns an empty page with zero total that echoes the requested page and size. The outcome
    /// filter is ignored.
    /// </summary>
    public UpdateHistoryPageDto History(int page, int pageSize, string outcome) =>
        new([], 0, page, pageSize, false, false, null, null);

    /// <summary>
    /// Throws synchronously rather than returning a faulted task, so callers see the conflict at
    /// the call itself as well as on await.
    /// </summary>
    public Task<CheckResultDto> CheckAsync(CancellationToken ct) =>
        throw new UpdateConflictException("UPDATER_DISABLED", DisabledMessage);

    public Task<ApplyNowResultDto> ApplyNowAsync(long releaseSequence, Guid userId, string userName, CancellationToken ct) =>
        throw new UpdateConflictException("UPDATER_DISABLED", DisabledMessage);

    /// <summary>A disabled updater has no executor, so there is no running state to report.</summary>
    public bool? ExecutorRunning() => null;

    /// <summary>A disabled updater never has a staged release.</summary>
    public StagedReleaseDto? Staged() => null;
}
