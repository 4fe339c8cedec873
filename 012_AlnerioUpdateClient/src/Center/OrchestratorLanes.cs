using Alnerio.Update.Client.History;

namespace Alnerio.Update.Client.Center;

/// <summary>
/// Host wiring — adapts <see cref="UpdateOrchestrator"/> to <see cref="IUpdateLanes"/>. All three
/// lanes go through the same orchestrator, so their history recording stays single-sourced.
/// </summary>
public sealed class OrchestratorLanes : IUpdateLanes
{
    /// <summary>
    /// Every lane delegates to this one instance, so staged state and history recording come from
    /// one place.
    /// </summary>
    private UpdateOrchestrator _orchestrator;

    public OrchestratorLanes(UpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public Task<UpdateRunResult> RunOnceAsync(CancellationToken ct) => _orchestrator.RunOnceAsync(ct);

    public Task<UpdateCheckResult> CheckOnlyAsync(CancellationToken ct) => _orchestrator.CheckOnlyAsync(ct);

    /// <summary>
    /// The release sequence passes through unchanged, so the orchestrator applies only the release
    /// the operator confirmed.
    /// </summary>
    public Task<ApplyStagedResult> ApplyStagedAsync(long releaseSequence, UpdateActor actor, CancellationToken ct) =>
        _orchestrator.ApplyStagedAsync(releaseSequence, actor, ct);

    /// <summary>
    /// Read on each access, so it always shows the orchestrator's current staged update.
    /// </summary>
    public StagedUpdate? LastStaged => _orchestrator.LastStaged;
}
