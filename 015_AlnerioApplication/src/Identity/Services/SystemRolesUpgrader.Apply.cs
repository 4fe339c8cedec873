using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Services;

public static partial class SystemRolesUpgrader
{
    /// <summary>
    /// Upgrades every tenant's <b>system</b> roles in this database: the Admin role is topped up
    /// to every permission on each run; each keyed backfill grants its permissions to the named
    /// system roles once per tenant (marked on the tenant's metadata, so an operator's later
    /// removal sticks); each feature backfill adds the missing feature flag once. The feature
    /// cache of a tenant whose flags changed is dropped when one is given.
    /// </summary>
    public static async Task UpgradeAsync(
        ITenantDbContext db, ILogger logger, IMemoryCache? featureCache, CancellationToken ct = default)
    {
        var tenants = await db.TenantMetadata.ToListAsync(ct);
        foreach (var metadata in tenants)
        {
            var tenantId = metadata.TenantId;
            var roles = await db.Roles
                .Where(r => r.TenantId == tenantId && r.IsSystemRole)
                .ToListAsync(ct);

            foreach (var admin in roles.Where(r => r.Name == Role.AdminRoleName))
                Grant(admin, AdminAdditions, logger);

            foreach (var backfill in Backfills)
            {
                if (metadata.HasAppliedBackfill(backfill.Key)) continue;
                foreach (var role in roles.Where(r => backfill.RoleNames.Contains(r.Name)))
                    Grant(role, backfill.Permissions, logger);
                metadata.MarkBackfillApplied(backfill.Key);
            }

            var flagsChanged = false;
            foreach (var (key, feature, enabled) in FeatureBackfills)
            {
                if (metadata.HasAppliedBackfill(key)) continue;
                if (!await db.FeatureFlags.AnyAsync(f => f.TenantId == tenantId && f.FeatureName == feature, ct))
                {
                    db.FeatureFlags.Add(FeatureFlag.Create(tenantId, feature, enabled));
                    flagsChanged = true;
                    logger.LogInformation(
                        "SystemRolesUpgrader: added the {Feature} feature flag to tenant {TenantId}", feature, tenantId);
                }
                metadata.MarkBackfillApplied(key);
            }

            await db.SaveChangesAsync(ct);
            if (flagsChanged)
                featureCache?.Remove(FeatureFlagCache.Key(tenantId));
        }
    }
}
