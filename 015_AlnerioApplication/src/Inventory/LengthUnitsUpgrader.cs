using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory;

/// <summary>
/// <para><b>Per-tenant startup backfill: the "Length" unit group.</b> Adds the two
/// length units ("m" and "cm") to the tenant's own units.</para>
///
/// <para>So, once at startup, for every tenant not yet marked with <see cref="BackfillKey"/>:
/// if that tenant has no "m" outside this group and keeps no own length units in it, add
/// whichever of the two units it is missing. Additive and idempotent; the key makes it run
/// once per tenant, not per startup.</para>
/// </summary>
public static class LengthUnitsUpgrader
{
    /// <summary>
    /// Group name the new units carry and the value every group check compares against through
    /// UnitGroups.Same, so a stored group differing only in how that rule folds it still counts as
    /// this group.
    /// </summary>
    public const string GroupName = "Length";

    /// <summary>
    /// The platform-named length units: m the base, cm = m x 0.01, self-contained.
    /// </summary>
    public static IReadOnlyList<UnitOfMeasurement> NewUnits(Guid tenantId, DateTime now) =>
    [
        new() { Id = Guid.NewGuid(), TenantId = tenantId, Name = "m", NameAr = "متر",
                GroupName = GroupName, ConversionFactor = 1m, IsBaseUnit = true, CreatedAt = now },
        new() { Id = Guid.NewGuid(), TenantId = tenantId, Name = "cm", NameAr = "سنتيمتر",
                GroupName = GroupName, ConversionFactor = 0.01m, IsBaseUnit = false, CreatedAt = now },
    ];

    /// <summary>
    /// Adds the missing length units for one tenant and returns how many were added.
    /// If the tenant already uses its own length units — a "m" OUTSIDE this group,
    /// a base unit (factor 1) in the group not named "m", a "m" in the group that is not
    /// a base unit with factor 1, or a "cm" with a different factor — ADD NOTHING.
    /// </summary>
    public static async Task<int> UpgradeAsync(ITenantDbContext db, Guid tenantId,
        ILogger logger, CancellationToken ct = default)
    {
        // Reads the tenant's whole unit set untracked, so the rows read here are not tracked by
        // the context when the new units are added and saved.
        var existing = (await db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => u.TenantId == tenantId)
                .Select(u => new { u.Name, u.GroupName, u.ConversionFactor, u.IsBaseUnit })
                .ToListAsync(ct))
            .Select(u => new UnitRow(u.Name, u.GroupName, u.ConversionFactor, u.IsBaseUnit))
            .ToList();
        // Names are trimmed and case-folded, so a stored " M " or "CM" counts as present and is
        // not added again.
        var existingNames = existing.Select(u => u.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Never shadow: any "m" OUTSIDE this group means the tenant's own unit wins a
        // name-first match, so nothing is added.
        if (existing.Any(u => SameName(u.Name, "m") && !UnitGroups.Same(u.GroupName, GroupName)))
        {
            logger.LogInformation(
                "Length units: tenant {TenantId} already has an own 'm'; none added "
                + "(its own unit wins)", tenantId);
            return 0;
        }

        // Only this group's units decide below whether the tenant keeps its own length scale;
        // units in other groups are ignored.
        var tenantLengthUnits = existing.Where(u => UnitGroups.Same(u.GroupName, GroupName)).ToList();

        // The tenant already keeps its own length units in this group: a base unit
        // (factor 1) other than "m", an "m" that is not the base with factor 1, or a
        // "cm" with a different factor — add nothing.
        if (tenantLengthUnits.Any(u => (u.IsBaseUnit || u.ConversionFactor == 1m)
                                       && !SameName(u.Name, "m"))
            || tenantLengthUnits.Any(u => SameName(u.Name, "m") && (!u.IsBaseUnit || u.ConversionFactor != 1m))
            || tenantLengthUnits.Any(u => SameName(u.Name, "cm") && u.ConversionFactor != 0.01m))
        {
            logger.LogInformation(
                "Length units: tenant {TenantId} keeps its own Length units; none added",
                tenantId);
            return 0;
        }

        // Adds only the missing names. For example, a tenant with a "cm" of factor 0.01 and no "m"
        // gets just "m", one row.
        var missing = NewUnits(tenantId, DateTime.UtcNow)
            .Where(u => !existingNames.Contains(u.Name)).ToList();
        // Nothing to add means no save here; the caller still marks and saves the key.
        if (missing.Count == 0) return 0;
        db.UnitsOfMeasurement.AddRange(missing);
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Added {Count} length units for tenant {TenantId}",
            missing.Count, tenantId);
        return missing.Count;
    }

    /// <summary>Trimmed, case-insensitive unit name comparison.</summary>
    private static bool SameName(string? a, string b) =>
        string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The startup orchestration — once per tenant, behind the tenant's
    /// backfill key (<see cref="BackfillKey"/>).</summary>
    public const string BackfillKey = "inventory.length-units-v1";

    public static async Task UpgradeAllAsync(ITenantDbContext db, ILogger logger,
        CancellationToken ct = default)
    {
        // Loads every tenant, tracked, so MarkBackfillApplied is saved by the later
        // SaveChangesAsync.
        var tenants = await db.TenantMetadata.ToListAsync(ct);
        foreach (var tenant in tenants.Where(t => !t.HasAppliedBackfill(BackfillKey)))
        {
            // The units and the backfill-applied flag must land together, so both
            // saves run in one transaction unless one is already open.
            var ownTransaction = db.Database.CurrentTransaction == null
                ? await db.Database.BeginTransactionAsync(ct) : null;
            // If UpgradeAsync or the save throws, the own transaction is disposed without commit,
            // so neither the units nor the key are kept and the tenant is retried on the next
            // startup; the exception also stops the loop over later tenants.
            try
            {
                await UpgradeAsync(db, tenant.TenantId, logger, ct);
                // Mark applied (and save) EVEN WHEN nothing was added: a complete
                // tenant needs no check on later startups.
                tenant.MarkBackfillApplied(BackfillKey);
                await db.SaveChangesAsync(ct);
                // With an outer transaction, committing stays with whoever opened it.
                if (ownTransaction != null) await ownTransaction.CommitAsync(ct);
            }
            finally
            {
                if (ownTransaction != null) await ownTransaction.DisposeAsync();
            }
        }
    }

    /// <summary>A unit reduced to the four values the existing-set read selects.</summary>
    private sealed record UnitRow(string Name, string GroupName,
        decimal ConversionFactor, bool IsBaseUnit);
}
