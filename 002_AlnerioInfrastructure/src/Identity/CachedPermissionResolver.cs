/*
 * Builds a user's effective permissions for one tenant and keeps them in a memory cache for one
 * minute per tenant and user. ResolveAsync returns a cached value when present; otherwise it opens
 * the tenant's database, reads the profile and its role, and adds the close-application permission
 * when the catalog lists the user as tenant owner. Each resolved user is also recorded in a
 * per-tenant index, so Invalidate can drop one entry and InvalidateTenant can drop every indexed
 * entry of a tenant.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.ValueObjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Infrastructure.Identity;

/// <summary>
/// Resolves a user's effective permission set from per-tenant storage: UserProfile plus the
/// resolved Role.Permissions (null role falls back to UserProfile.Permissions). Results are cached per
/// (tenantId, userId) for 1 minute via IMemoryCache.
/// </summary>
public sealed class CachedPermissionResolver : IPermissionResolver
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(1);

    private readonly IMemoryCache _cache;
    private readonly ITenantConnectionResolver _connectionResolver;
    private readonly ITenantDbContextFactory _tenantDbFactory;
    private readonly IServiceScopeFactory _scopeFactory;

    // Tracks which cached userIds belong to each tenant so InvalidateTenant can evict them all.
    // IMemoryCache has no prefix-removal API, so a parallel index is required.
    private readonly Dictionary<Guid, HashSet<Guid>> _tenantUserIndex = new();
    /// <summary>
    /// Guards only _tenantUserIndex; reads and writes to _cache happen outside it.
    /// </summary>
    private readonly Lock _indexLock = new();

    public CachedPermissionResolver(
        IMemoryCache cache,
        ITenantConnectionResolver connectionResolver,
        ITenantDbContextFactory tenantDbFactory,
        IServiceScopeFactory scopeFactory)
    {
        _cache = cache;
        _connectionResolver = connectionResolver;
        _tenantDbFactory = tenantDbFactory;
        _scopeFactory = scopeFactory;
    }

    public async Task<EffectivePermissions> ResolveAsync(Guid tenantId, Guid userId, CancellationToken ct = default)
    {
        var key = CacheKey(tenantId, userId);
        // A stored null counts as a miss, so the user is resolved again from the database.
        if (_cache.TryGetValue(key, out EffectivePermissions? cached) && cached is not null)
        {
            return cached;
        }

        var result = await ResolveFromDbAsync(tenantId, userId, ct);
        // This Set overload expires the entry one minute after it is written, however often it is
        // read.
        _cache.Set(key, result, Ttl);

        lock (_indexLock)
        {
            if (!_tenantUserIndex.TryGetValue(tenantId, out var userIds))
            {
                userIds = new HashSet<Guid>();
                _tenantUserIndex[tenantId] = userIds;
            }
            userIds.Add(userId);
        }

        return result;
    }

    public void Invalidate(Guid tenantId, Guid userId)
    {
        _cache.Remove(CacheKey(tenantId, userId));
        lock (_indexLock)
        {
            if (_tenantUserIndex.TryGetValue(tenantId, out var userIds))
            {
                // The tenant's set stays in the index even when this leaves it empty.
                userIds.Remove(userId);
            }
        }
    }

    public void InvalidateTenant(Guid tenantId)
    {
        lock (_indexLock)
        {
            if (_tenantUserIndex.TryGetValue(tenantId, out var userIds))
            {
                foreach (var userId in userIds)
                {
                    _cache.Remove(CacheKey(tenantId, userId));
                }
                // Removing a key that has already expired from the cache does nothing, so stale
                // index entries are harmless here.
                userIds.Clear();
            }
        }
    }

    private async Task<EffectivePermissions> ResolveFromDbAsync(Guid tenantId, Guid userId, CancellationToken ct)
    {
        var connectionString = await _connectionResolver.ResolveAsync(tenantId, ct);
        // The tenant context is disposed when the method returns, after all queries have run.
        await using var tenantDb = _tenantDbFactory.Create(connectionString);

        var profile = await tenantDb.UserProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == userId, ct);

        if (profile is null)
        {
            // An unknown user gets no permissions and no role rather than an exception.
            return new EffectivePermissions(Array.Empty<string>(), null, null);
        }

        if (!profile.IsActive)
        {
            // Deactivated marks this result apart from the missing-profile result above, though
            // both carry no permissions.
            return new EffectivePermissions(Array.Empty<string>(), null, null, null, Deactivated: true);
        }

        Role? role = null;
        if (profile.RoleId is { } roleId)
        {
            role = await tenantDb.Roles
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == roleId, ct);
        }

        // Role permissions replace the profile's list rather than merging with it. For example, a
        // role with ["a"] and a profile with ["b"] yields ["a"]. The profile list is used when
        // RoleId is null or no role row matches it.
        var permissions = role?.Permissions.ToList() ?? profile.Permissions.ToList();

        // The tenant's owner always holds the close-application action. Applied HERE, the single
        // resolution chokepoint, so every authorization path sees one consistent answer.
        if (!permissions.Contains("*")
            && !permissions.Contains("pos:close_application"))
        {
            // The catalog context comes from a new scope that is disposed at the end of this
            // block, apart from the tenant context.
            using var overviewScope = _scopeFactory.CreateScope();
            var overview = overviewScope.ServiceProvider.GetRequiredService<ICatalogDbContext>();
            // The owner grant is added only when neither "*" nor the permission itself is already
            // present, so it is never duplicated.
            if (await overview.Tenants.AsNoTracking().AnyAsync(t => t.Id == tenantId && t.OwnerUserId == userId, ct))
            {
                permissions.Add("pos:close_application");
            }
        }

        return new EffectivePermissions(permissions, role?.Id, role?.Name, profile.StartupScreen);
    }

    /// <summary>
    /// The "N" format writes each Guid as 32 hex digits without hyphens.
    /// </summary>
    private static string CacheKey(Guid tenantId, Guid userId) =>
        $"perms:{tenantId:N}:{userId:N}";
}
