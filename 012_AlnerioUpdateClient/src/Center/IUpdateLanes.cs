using Alnerio.Update.Client.History;

namespace Alnerio.Update.Client.Center;

/// <summary>
/// The run-lane surface the desktop update center drives: one background run, one explicit check,
/// and one "apply now" for a staged version (spec §11.3–§11.5).
/// </summary>
public interface IUpdateLanes
{
    /// <summary>The scheduled background run entry point (spec §11.4).</summary>
    Task<UpdateRunResult> RunOnceAsync(CancellationToken ct);

    /// <summary>The "Check for updates" entry point: discovery and manifest verification only (§11.3).</summary>
    Task<UpdateCheckResult> CheckOnlyAsync(CancellationToken ct);

    /// <summary>"Apply now" for a previously staged version (§11.4), bound to the release sequence
    /// and not to the version.</summary>
    Task<ApplyStagedResult> ApplyStagedAsync(long releaseSequence, UpdateActor actor, CancellationToken ct);

    /// <summary>The most recent staged payload this instance holds, for a cheap snapshot; <c>null</c>
    /// when nothing is in hand.</summary>
    StagedUpdate? LastStaged { get; }
}
