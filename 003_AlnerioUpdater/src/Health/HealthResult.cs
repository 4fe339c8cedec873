namespace Alnerio.Updater.Health;

/// <summary>The verdict of one <see cref="IHealthGate.WaitForHealthyAsync"/> wait.</summary>
/// <param name="Healthy">True iff the endpoint reported healthy (and the expected version).</param>
/// <param name="Reason">Why the wait failed; null when healthy.</param>
public sealed record HealthResult(bool Healthy, string? Reason);
