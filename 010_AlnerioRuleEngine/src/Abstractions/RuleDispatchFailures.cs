namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Tracks action failures during a request-scoped rule evaluation.
/// Rollback-mode policies protect rule-local work, but a failed HTTP
/// dispatch must still return an error to the caller.
/// </summary>
public sealed class RuleDispatchFailures
{
    public bool HasFailures { get; private set; }

    /// <summary>
    /// Failures only latch on; nothing clears them for the life of this instance.
    /// </summary>
    public void Record() => HasFailures = true;

    /// <summary>
    /// Call after rule evaluation so a rolled-back action still turns into an error for the HTTP
    /// caller.
    /// </summary>
    public void EnsureSuccessful()
    {
        if (HasFailures)
            throw new InvalidOperationException(
                "One or more workflow actions failed. Inspect rule execution logs and reconcile completed effects before retrying.");
    }
}
