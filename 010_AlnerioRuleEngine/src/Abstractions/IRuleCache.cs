namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Cached access to the active rules of a tenant for an event type.
/// </summary>
public interface IRuleCache
{
    Task<IReadOnlyList<CachedRule>> GetRulesAsync(Guid tenantId, string eventType, CancellationToken ct = default);

    /// <summary>
    /// Drops every cached event type for the tenant, not just one.
    /// </summary>
    void Invalidate(Guid tenantId);
}
