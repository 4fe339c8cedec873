namespace Alnerio.Update.Client;

/// <summary>What a single <see cref="UpdateOrchestrator.RunOnceAsync"/> pass concluded.</summary>
public sealed record UpdateRunResult(UpdateRunOutcome Outcome, string? Detail);
