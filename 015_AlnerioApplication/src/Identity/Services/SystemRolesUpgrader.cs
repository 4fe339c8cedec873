using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Upgrades older companies' <b>system</b> roles so capabilities introduced later are granted.
/// Grants are additive only: each backfill is applied at most once per company, and feature
/// backfills are gated by their originating feature.
/// </summary>
public static partial class SystemRolesUpgrader
{
    // Admin holds every permission.
    private static readonly string[] AdminAdditions = Permission.All;

    /// <summary>
    /// Key is the name recorded per company once the backfill has run; renaming a key would make it
    /// run again.
    /// </summary>
    private sealed record Backfill(string Key, string[] RoleNames, string[] Permissions);

    /// <summary>
    /// Ordered, named backfills — each applied at most once per company, granting its
    /// permissions to the named system roles.
    /// </summary>
    private static readonly Backfill[] Backfills =
    [
        new("roles.navigation-home",
            ["Manager", "Viewer"],
            ["navigation:home"]),
        new("roles.pos-move-orders",
            ["Manager", "Cashier", "Waiter"],
            ["pos:move_orders"]),
        new("roles.supplier-account",
            ["Manager"],
            ["suppliers:pay", "suppliers:adjust_balance"]),
        new("roles.ticket-status",
            ["Manager", "Cashier", "Waiter"],
            ["pos:change_ticket_status"]),
        new("roles.daily-quantities",
            ["Manager", "Cashier"],
            ["pos:daily_quantities"]),
    ];

    /// <summary>
    /// Feature-gated backfills: applied at most once per company, gated by the originating
    /// feature. Each entry is <c>(Key, Feature, RequiredAllowed)</c>.
    /// </summary>
    private static readonly (string Key, string Feature, bool RequiredAllowed)[] FeatureBackfills =
    [
        ("features.daily-availability", "DailyAvailability", true),
    ];

    /// <summary>Ordered keys the lifecycle marks after seeding (<see cref="MarkSeededBackfillsAsync"/>).</summary>
    public static IReadOnlyList<string> BackfillKeys { get; } =
        [.. Backfills.Select(static b => b.Key), .. FeatureBackfills.Select(static f => f.Key)];

    /// <summary>
    /// Upgrades a tenant's <b>system</b> roles without invalidating any feature cache.
    /// </summary>
    public static Task UpgradeAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct = default)
        => UpgradeAsync(db, logger, featureCache: null, ct);

    /// <summary>
    /// Marks every backfill as applied for a freshly seeded company, whose roles already carry
    /// the granted permissions. Does nothing when the company has no metadata row.
    /// </summary>
    public static async Task MarkSeededBackfillsAsync(
        ITenantDbContext db, Guid tenantId, CancellationToken ct = default)
    {
        // The local cache is checked first so a metadata row added in this unit of work but not
        // yet saved is found.
        var metadata = db.TenantMetadata.Local.FirstOrDefault(m => m.TenantId == tenantId)
            ?? await db.TenantMetadata.FirstOrDefaultAsync(m => m.TenantId == tenantId, ct);
        if (metadata is null) return;

        // Seeded roles already carry every granted permission, so marking all keys stops later
        // upgrades from applying them a second time.
        foreach (var key in BackfillKeys)
            metadata.MarkBackfillApplied(key);
    }

    private static bool Grant(Role role, string[] additions, ILogger logger)
    {
        // Missing permissions are captured before granting because afterwards the role would
        // already have all of them and the log would list none.
        var newlyAdded = additions.Where(p => !role.HasPermission(p)).ToList();
        var changed = role.GrantMissingSystemPermissions(additions);
        if (changed)
            logger.LogInformation(
                "SystemRolesUpgrader: granted {Perms} to the {Role} role of tenant {TenantId}",
                string.Join(",", newlyAdded), role.Name, role.TenantId);
        return changed;
    }
}
