using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Alnerio.Application.Common.Services;

/// <summary>
/// The enablement answer: a feature is on when its stored flag is enabled for
/// the current tenant, or when the licence grants it.
///
/// <para>
/// <b>The cache is keyed by TENANT</b>: the backend is reached by any
/// number of tenants at once, and an undiscriminated answer there would let one
/// tenant's flags serve another. One TTL, no flush hook.
/// </para>
/// </summary>
public sealed class FeatureStatus : IFeatureStatus
{
    // Two minutes: short enough that an admin's change is noticed between screens,
    // long enough that a navigation-heavy session is not a read per page.
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(2);

    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IMemoryCache _cache;
    private readonly Alnerio.Application.Common.Interfaces.ILicenseEntitlements _entitlements;

    public FeatureStatus(
        ITenantDbContext db, ICurrentTenantService tenant,
        IMemoryCache cache, Alnerio.Application.Common.Interfaces.ILicenseEntitlements entitlements)
    {
        _db = db;
        _tenant = tenant;
        _cache = cache;
        _entitlements = entitlements;
    }

    public async Task<bool> IsOnAsync(string feature, CancellationToken ct)
    {
        // The cache is tenant-scoped because this backend serves many.
        var tenantId = _tenant.TenantId;
        // The key comes from FeatureFlagCache.Key, so the cache entry is tied to one tenant and is
        // never shared between tenants.
        var key = FeatureFlagCache.Key(tenantId);

        // A null cached value falls back to an empty table, so every feature then falls through to
        // the licence check.
        var flags = await _cache.GetOrCreateAsync(key, async entry =>
        {
            // The entry has an absolute expiry, so a flag changed in storage is seen within two
            // minutes even while the entry is still being read.
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;

            // KEEP THE WHOLE TABLE, not the one flag this call asked about, so a
            // second, different flag is answered from the cache too.
            return await _db.FeatureFlags.AsNoTracking()
                .Where(f => f.TenantId == tenantId)
                .ToDictionaryAsync(f => f.FeatureName, f => f.IsEnabled, ct);
        }) ?? new Dictionary<string, bool>();

        // An enabled stored flag answers first.
        if (flags.TryGetValue(feature, out var enabled) && enabled) return true;

        // Otherwise the licence decides.
        return _entitlements.IsGranted(feature);
    }
}
