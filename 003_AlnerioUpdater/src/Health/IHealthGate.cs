namespace Alnerio.Updater.Health;

/// <summary>
/// Waits for the main service's health endpoint to report healthy.
/// </summary>
public interface IHealthGate
{
    /// <summary>
    /// Polls until the health endpoint is healthy (and reports the expected
    /// version, if one is supplied) or <paramref name="ct"/> cancels.
    /// </summary>
    /// <param name="healthUrl">The endpoint URL.</param>
    /// <param name="expectedVersion">When non-null, the reported version
    /// must match.</param>
    Task<HealthResult> WaitForHealthyAsync(string healthUrl, string? expectedVersion, CancellationToken ct);
}
