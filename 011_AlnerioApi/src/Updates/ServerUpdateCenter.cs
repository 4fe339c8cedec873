using Alnerio.Api.Endpoints;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Updates;
using Alnerio.Update.Client.Center;
using Alnerio.Update.Client.History;
using Microsoft.AspNetCore.Hosting;

namespace Alnerio.Api.Updates;

/// <summary>
///     The production <see cref="IUpdateCenter" />: the bridge between the update client
///     (<c>Alnerio.Update.Client.Center/.History</c>) and the API. Until <see cref="Attach" /> has
///     been called the coordinator is null, which <see cref="Overview" /> reports as
///     <see cref="UpdateCenterStateDto.CannotReach" />.
///
///     Write paths map their failures to typed conflicts: a run already under way maps to
///     <c>RUN_IN_PROGRESS</c>, a missing licence to <c>LICENCE_REQUIRED</c>, and the other
///     refusals of an apply to their own codes.
/// </summary>
public sealed class ServerUpdateCenter : IUpdateCenter
{
    /// <summary>
    /// Shared fallback whose History result is returned while no history reader is attached.
    /// </summary>
    private static readonly DisabledUpdateCenter DisabledCenter = new();
    
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<ServerUpdateCenter> _logger;

    /// <summary>
    /// Both fields are volatile and each public method copies them into a local once, so a
    /// concurrent Attach cannot change them partway through a call.
    /// </summary>
    private volatile UpdateRunCoordinator? _coordinator;
    private volatile UpdateHistoryReader? _reader;
    private string _buildDate;

    public ServerUpdateCenter(IWebHostEnvironment env, ILogger<ServerUpdateCenter> logger)
    {
        _env = env;
        _logger = logger;
        _buildDate = string.Empty;
    }

    /// <summary>
    ///     Attach the update client's coordinator and history reader once its wiring succeeds,
    ///     together with the build date reported by <see cref="Overview" />.
    /// </summary>
    public void Attach(UpdateRunCoordinator coordinator, UpdateHistoryReader reader, string buildDate)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(reader);
        // The coordinator is assigned last. A thread that sees it non-null through the volatile
        // read also sees the build date and reader written before it.
        _buildDate = buildDate;
        _reader = reader;
        _coordinator = coordinator;
    }

    public UpdateOverviewDto Overview()
    {
        // Read once into a local so the null test and later uses refer to the same instance.
        var coordinator = _coordinator;
        // Before Attach, the version and build date come from VersionEndpoints, the state reports
        // upstream unavailable, and the counters are zero.
        if (coordinator is null)
            return new UpdateOverviewDto(
                VersionEndpoints.ResolveVersion(),
                VersionEndpoints.ResolveBuildDate(),
                UpdateCenterStateDto.CannotReach,
                null,
                null,
                null,
                null,
                null,
                false,
                0,
                0,
                null);

        var snapshot = coordinator.Snapshot();
        // Probe result may be null when the updater's state is unknown; MapState treats null
        // on Applying as unattended.
        var executor = UpdaterServiceProbe.IsRunning(_logger);
        var state = MapState(snapshot.State, executor);
        var reader = _reader;
        // With no reader attached, executor history is reported as not readable.
        var executorReadable = reader?.ServerHistoryReadable() ?? false;
        // The terminal update published in this server's webroot; only a valid manifest whose
        // payload is present yields a version.
        var tombstone = TerminalUpdateManifest.TryRead(_env.WebRootPath);

        return new UpdateOverviewDto(
            snapshot.CurrentVersion,
            _buildDate,
            state,
            snapshot.LastCheckAt,
            snapshot.LastCheckDetail,
            ToDto(snapshot.Staged),
            snapshot.PendingAttemptId,
            executor,
            executorReadable,
            snapshot.CheckIntervalMinutes,
            snapshot.MaintenanceWindowHour,
            tombstone?.Version);
    }

    public UpdateHistoryPageDto History(int page, int pageSize, string? outcome)
    {
        // Parsed before the reader check, so a bad outcome value is rejected even when history is
        // unavailable.
        var outcomeFilter = ParseOutcome(outcome);
        var reader = _reader;
        if (reader is null)
            return DisabledCenter.History(page, pageSize, outcome);

        var result = reader.Read(page, pageSize, outcomeFilter);
        var lastCheck = reader.LastCheck();
        return new UpdateHistoryPageDto(
            result.Items.Select(ToDto).ToList(),
            result.TotalCount,
            result.Page,
            result.PageSize,
            result.HistoryAvailable,
            result.ExecutorHistoryAvailable,
            lastCheck?.At,
            lastCheck?.Detail);
    }

    public async Task<CheckResultDto> CheckAsync(CancellationToken ct)
    {
        // Write paths throw UPDATER_DISABLED when nothing is attached, while reads fall back to an
        // empty or unavailable result.
        var coordinator = _coordinator ?? throw NotEnabled();
        UpdateCheckResult result;
        try
        {
            result = await coordinator.CheckAsync(ct);
        }
        catch (UpdateRunInProgressException)
        {
            throw new UpdateConflictException("RUN_IN_PROGRESS", "Another update run is in progress.");
        }

        // The snapshot is taken after the check so the returned state and staged release reflect
        // what the check just did.
        var snapshot = coordinator.Snapshot();
        return new CheckResultDto(
            MapState(snapshot.State, UpdaterServiceProbe.IsRunning(_logger)),
            result.Outcome.ToString(),
            result.Detail,
            ToDto(snapshot.Staged));
    }

    public async Task<ApplyNowResultDto> ApplyNowAsync(long releaseSequence, Guid userId, string? userName,
        CancellationToken ct)
    {
        var coordinator = _coordinator ?? throw NotEnabled();

        // Without a running updater service the apply is refused with a typed error.
        if (UpdaterServiceProbe.IsRunning(_logger) != true)
            throw new UpdateConflictException("EXECUTOR_UNAVAILABLE",
                "The updater service (AlnerioUpdater) is not running.");

        ApplyStagedResult result;
        try
        {
            result = await coordinator.ApplyStagedAsync(
                releaseSequence,
                UpdateActor.User(userId, userName),
                ct);
        }
        catch (UpdateRunInProgressException)
        {
            throw new UpdateConflictException("RUN_IN_PROGRESS", "Another update run is in progress.");
        }

        switch (result.Status)
        {
            // AlreadyPending counts as success and returns the attempt id just as a hand-off does.
            case ApplyStagedStatus.Triggered:
            case ApplyStagedStatus.AlreadyPending:
                return new ApplyNowResultDto(result.AttemptId);
            case ApplyStagedStatus.NothingStaged:
                throw new UpdateConflictException("NOTHING_STAGED", result.Detail ?? "nothing staged");
            case ApplyStagedStatus.StaleRelease:
                throw new UpdateConflictException("STALE_RELEASE", result.Detail ?? "stale release");
            case ApplyStagedStatus.RetryExhausted:
                throw new UpdateConflictException("RETRY_EXHAUSTED", result.Detail ?? "retry budget exhausted");
            case ApplyStagedStatus.LicenceRequired:
                throw new UpdateConflictException("LICENCE_REQUIRED", result.Detail ?? "licence required");
            // Any status not listed above, including ones added later, is reported as
            // BACKUP_FAILED.
            default:
                throw new UpdateConflictException("BACKUP_FAILED", result.Detail ?? "pre-update backup failed");
        }
    }

    /// <returns>
    ///     Whether the updater service is running, or <c>null</c> when no coordinator is attached.
    /// </returns>
    public bool? ExecutorRunning()
    {
        // With no coordinator attached the service is not probed at all.
        return _coordinator is null ? null : UpdaterServiceProbe.IsRunning(_logger);
    }

    public StagedReleaseDto? Staged()
    {
        // Null both when nothing is attached and when nothing is staged.
        return ToDto(_coordinator?.Snapshot().Staged);
    }

    private static UpdateConflictException NotEnabled()
    {
        return new UpdateConflictException("UPDATER_DISABLED", "The updater is disabled on this installation.");
    }

    /// <exception cref="ValidationException">
    ///     When the value is not a known outcome name. Names are matched case-insensitively;
    ///     numeric or signed values are always rejected.
    /// </exception>
    private static UpdateAttemptOutcome? ParseOutcome(string? outcome)
    {
        if (string.IsNullOrWhiteSpace(outcome))
            return null;

        // Outcome codes are never queryable by number, only by name.
        var trimmed = outcome.Trim();
        // Enum.TryParse would accept numeric text such as "3" or "-1" and return that value, so
        // digits and signs are refused before parsing. Only the first character is checked, which
        // is enough for TryParse's numeric form.
        if (char.IsAsciiDigit(trimmed[0]) || trimmed[0] is '+' or '-')
            throw new ValidationException(nameof(outcome), $"'{outcome}' is not a known update outcome.");

        // IsDefined also rejects comma-joined names like "A,B" that TryParse combines into a value
        // no single outcome has.
        return Enum.TryParse(trimmed, true, out UpdateAttemptOutcome parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new ValidationException(nameof(outcome), $"'{outcome}' is not a known update outcome.");
    }

    private static UpdateCenterStateDto MapState(UpdateCenterState state, bool? executor)
    {
        var mapped = state switch
        {
            UpdateCenterState.NeverChecked => UpdateCenterStateDto.NeverChecked,
            UpdateCenterState.UpToDate => UpdateCenterStateDto.UpToDate,
            UpdateCenterState.CannotReach => UpdateCenterStateDto.CannotReach,
            UpdateCenterState.Checking => UpdateCenterStateDto.Checking,
            UpdateCenterState.Staged => UpdateCenterStateDto.Staged,
            UpdateCenterState.Applying => UpdateCenterStateDto.Applying,
            UpdateCenterState.LicenceRequired => UpdateCenterStateDto.LicenceRequired,
            UpdateCenterState.RetryExhausted => UpdateCenterStateDto.RetryExhausted,
            UpdateCenterState.Disabled => UpdateCenterStateDto.Disabled,
            _ => UpdateCenterStateDto.Staged
        };

        // A pending apply request that no running updater will pick up is "ready but unattended".
        if (state == UpdateCenterState.Applying && executor != true)
            return UpdateCenterStateDto.ExecutorUnavailable;

        // Applying re-maps only when the updater is known to have vanished.
        if (state == UpdateCenterState.Applying && executor == false)
            return UpdateCenterStateDto.ExecutorUnavailable;

        return mapped;
    }

    private static StagedReleaseDto? ToDto(StagedReleaseInfo? s)
    {
        return s is null
            ? null
            : new StagedReleaseDto(s.Version, s.ReleaseSequence, s.Kind, s.ArtifactLength, s.PublishedAt);
    }

    private static UpdateActorDto ToDto(UpdateActor a)
    {
        return new UpdateActorDto(a.Type, a.Id, a.Name);
    }

    private static UpdateAttemptDto ToDto(UpdateAttempt a)
    {
        return new UpdateAttemptDto(
            a.Id,
            a.Seq,
            a.At,
            a.FromVersion,
            a.ToVersion,
            a.Kind,
            ToDto(a.Actor),
            a.Outcome.ToString(),
            a.Detail,
            a.ExecutorOutcome,
            a.ExecutorHistoryAvailable,
            a.Timeline.Select(s =>
                    new UpdateAttemptStepDto(s.At, s.Event, s.Source.ToString(), ToDto(s.Actor), s.Detail))
                .ToList());
    }
}
