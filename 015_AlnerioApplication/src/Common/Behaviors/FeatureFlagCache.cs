namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Cache key convention for a tenant's enabled feature set.
/// </summary>
public static class FeatureFlagCache
{
    /// <returns>The cache key of the tenant's enabled feature flags</returns>
    public static string Key(Guid tenantId) => $"feature-flags:{tenantId}";
}
