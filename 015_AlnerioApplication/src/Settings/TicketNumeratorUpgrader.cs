using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings;

/// <summary>
/// One-shot upgrade of a tenant schema for the ticket-numbering feature: it ensures the tenant has
/// its default <c>ticket_numerators</c> row.
/// <para>
/// A tenant provisioned before this feature was deployed has no such row. The row is added through
/// the EF model only when it is missing, so running the upgrader more than once writes nothing.
/// </para>
/// <para>
/// Idempotent.
/// </para>
/// </summary>
public static class TicketNumeratorUpgrader
{
    /// <summary>
    /// The existence check and the insert are not wrapped in a transaction, so two concurrent runs
    /// could both find the row missing.
    /// </summary>
    public static async Task UpgradeAsync(
        ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct = default)
    {
        // A tenant that already owns its default numerator needs nothing.
        if (await db.TicketNumerators.AnyAsync(n => n.TenantId == tenantId && n.SystemKey == "default", ct))
            return;

        // A tracked add, then a save: EF writes the row down the same converter path the rest of the
        // model does, so the upgraded default numerator is indistinguishable from a freshly seeded one.
        db.TicketNumerators.Add(TicketNumerator.CreateDefault(tenantId));
        // Only the newly added numerator is pending here, so this save writes just that row.
        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "TicketNumeratorUpgrader: created the default ticket numerator for tenant {TenantId}", tenantId);
    }

    /// <summary>Resolves the tenant id from tenant_metadata.</summary>
    public static async Task UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // With no tenant_metadata row, the id is Guid.Empty and the upgrade is skipped, so no
        // numerator is created for an empty tenant id.
        var tenantId = await db.TenantMetadata.Select(m => m.TenantId).FirstOrDefaultAsync(ct);
        if (tenantId == Guid.Empty) return;
        await UpgradeAsync(db, tenantId, logger, ct);
    }
}
