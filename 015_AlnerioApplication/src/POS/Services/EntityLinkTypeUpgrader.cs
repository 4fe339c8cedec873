using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Stamps the derived entity TYPE onto existing sale→entity links.
///
/// A ticket links to a CONCRETE entity. Its TYPE (Table, Room, MembershipCard,
/// Customer) is derived from the entity's <c>EntityTypeId</c>. Links created
/// before the per-row stamping shipped carry an <c>EntityTypeId</c> of NULL.
/// This backfill persists the derived type onto those links, so each tenant
/// converges once.
///
/// Idempotent and guarded: only links that have no stamped type and whose
/// entity still exists are touched. Links whose entity cannot be found stay
/// unstamped.
/// </summary>
public static class EntityLinkTypeUpgrader
{
    /// <summary>
    /// Audit action name; changing it separates new entries from ones already written under the old
    /// name.
    /// </summary>
    public const string StampedAction = "EntityLinkTypesStamped";

    /// <summary>The fleet upgrade: stamps every tenant that records links.</summary>
    /// <returns>The total number of links stamped, summed across tenants.</returns>
    public static async Task<int> UpgradeAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // Tenants are read from metadata, so a tenant with no metadata row is never visited by the
        // fleet upgrade.
        var tenantIds = await db.TenantMetadata.AsNoTracking()
            .Select(m => m.TenantId).Distinct().ToListAsync(ct);

        // Each tenant runs its own transaction; a fault in a later tenant leaves earlier tenants
        // committed, and the total counts only those.
        var total = 0;
        // The empty tenant id is skipped, so links recorded under it are never stamped here.
        foreach (var tenantId in tenantIds.Where(t => t != Guid.Empty))
            total += await UpgradeAsync(db, tenantId, logger, ct);
        return total;
    }

    /// <summary>Stamps the links of ONE tenant. This is the per-tenant form that the fleet
    /// upgrade composes.</summary>
    /// <returns>The number of links stamped.</returns>
    public static async Task<int> UpgradeAsync(
        ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct = default)
    {
        // The bulk UPDATE runs in one transaction with the audit entry. A faulted run
        // writes NEITHER the stamp NOR the entry, so the next boot retries cleanly.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Stamps only unstamped links whose entity exists in this tenant.
        var updated = await db.TicketEntityLinks
            .Where(l => l.TenantId == tenantId
                        && l.EntityTypeId == null
                        && db.EntityInstances.Any(i => i.Id == l.EntityId))
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.EntityTypeId, l =>
                    db.EntityInstances
                        .Where(i => i.Id == l.EntityId)
                        .Select(i => (Guid?)i.EntityTypeId)
                        .FirstOrDefault()),
                ct);

        // The stamp is recorded as a tenant-scoped audit event.
        if (updated > 0)
        {
            // The empty Guid stands in the actor slot because the backfill runs without a user;
            // the detail is JSON such as {"stamped":3}.
            db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, StampedAction,
                System.Text.Json.JsonSerializer.Serialize(new { stamped = updated }), tenantId: tenantId));
            // Needed because ExecuteUpdateAsync bypasses the change tracker while the audit entry
            // is only tracked.
            await db.SaveChangesAsync(ct);
        }

        // Commit only now: the stamp UPDATE and the audit entry land together, or,
        // on any fault above, neither does.
        await tx.CommitAsync(ct);

        // A run with nothing to stamp commits an empty transaction and logs nothing, so repeated
        // boots stay quiet.
        if (updated > 0)
            logger.LogInformation(
                "Entity links: stamped the entity type on {Count} link(s) for tenant {TenantId}",
                updated, tenantId);
        return updated;
    }
}
