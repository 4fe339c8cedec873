using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnerio.Application.Entities;

/// <summary>
/// Startup backfill that stamps each tenant's table entity type with the bootstrap key
/// <c>wf:shared:entity:table</c>. Per tenant, the type is picked by the seeded table name and the
/// data it holds, else as the sole type drawn by the tenant's <c>الصالة</c>/<c>Floor</c> screens.
/// The type is stamped and the backfill is marked applied, whether a type was found or not, so a
/// rerun skips the tenant. A tenant that cannot be decided is left unstamped and the reason is
/// audited. The stamp and the applied marker are saved in one transaction.
/// </summary>
public static class TableEntityTypeKeyUpgrader
{
    public const string BackfillKey = "entities.table-type-key-v1";
    public const string StampedAction = "TableEntityTypeKeyStamped";
    public const string SkippedAction = "TableEntityTypeKeySkipped";

    // Test observation point: the read pass has finished and no write has begun. AsyncLocal, so a
    // test scopes the hook to its own async context.
    internal static Func<Task>? BeforeStampForTests
    {
        get => BeforeStamp.Value;
        set => BeforeStamp.Value = value;
    }

    private static readonly AsyncLocal<Func<Task>?> BeforeStamp = new();

    public static async Task UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        var tenants = await db.TenantMetadata.ToListAsync(ct);
        // Tenants already marked applied are skipped, so each tenant is decided at most once
        // across reruns, stamped or not.
        foreach (var tenant in tenants.Where(t => !t.HasAppliedBackfill(BackfillKey)))
        {
            // The read pass may queue a skip audit row on the context; it is saved with the
            // applied marker below.
            var stampId = await DecideAsync(db, tenant.TenantId, logger, ct);

            // Test-only gate after the read pass and before any write. Fired only when there is a
            // type to stamp.
            if (stampId != null)
            {
                var fire = BeforeStampForTests;
                if (fire != null)
                {
                    // Cleared before the call so the hook fires once per async context, not once
                    // per tenant.
                    BeforeStampForTests = null;
                    await fire();
                }
            }

            // Opens the transaction that groups the stamp with the applied marker, unless one is
            // already open.
            var tx = db.Database.CurrentTransaction == null
                ? await db.Database.BeginTransactionAsync(ct)
                : null;
            try
            {
                if (stampId is { } typeId)
                {
                    const string key = "wf:shared:entity:table";
                    // The write rechecks tenant and null key, so a type keyed after the read pass
                    // matches no row and is left as it is.
                    if (await db.EntityTypes
                            .Where(e => e.Id == typeId && e.TenantId == tenant.TenantId && e.BootstrapKey == null)
                            .ExecuteUpdateAsync(s => s.SetProperty(e => e.BootstrapKey, key), ct) != 1)
                    {
                        // The type was keyed between the read pass and the write; nothing is written
                        // for this tenant on this run.
                        logger.LogInformation(
                            "Table type key: entity type {EntityTypeId} of tenant {TenantId} was keyed meanwhile; nothing written",
                            typeId, tenant.TenantId);
                        // Skipping leaves the tenant unmarked and the transaction uncommitted, so
                        // the next run decides this tenant again.
                        continue;
                    }
                    // The actor is Guid.Empty because no user drives the startup backfill.
                    db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, StampedAction,
                        JsonSerializer.Serialize(new { typeId }), tenantId: tenant.TenantId));
                    logger.LogInformation(
                        "Table type key: stamped entity type {EntityTypeId} for tenant {TenantId}",
                        typeId, tenant.TenantId);
                }

                tenant.MarkBackfillApplied(BackfillKey);
                // One save carries the applied marker and any queued audit row; with the stamp in
                // the same transaction, none of them lands without the others.
                await db.SaveChangesAsync(ct);
                // A transaction opened by the caller is left for the caller to commit.
                if (tx != null) await tx.CommitAsync(ct);
            }
            finally
            {
                if (tx != null) await tx.DisposeAsync();
            }
        }
    }

    // Picks the type to stamp; an undecided pick is recorded as a skip.
    private static async Task<Guid?> DecideAsync(
        ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct)
    {
        var pick = await PickAsync(db, tenantId, ct);
        if (pick.Undecided is { } reason) RecordSkip(db, tenantId, reason, logger);
        return pick.TypeId;
    }

    /// <summary>
    /// The decision as a function of a tenant's own data: an id, or why there is none. With neither,
    /// the tenant has nothing to stamp.
    /// </summary>
    public static async Task<TableTypePick> PickAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // Must match the key written in UpgradeAsync, or keyed tenants would be picked again.
        const string key = "wf:shared:entity:table";

        // Type-based, not screen-based: a screen may be missing, and the type alone proves the
        // tenant was keyed once.
        if (await db.EntityTypes.AsNoTracking()
                .AnyAsync(e => e.TenantId == tenantId && e.BootstrapKey == key, ct))
            return new TableTypePick(null, null);

        // The types drawn by floor screens with the seeded names "الصالة" / "Floor".
        var floorTypeIds = await db.EntityScreens.AsNoTracking()
            .Where(s => s.TenantId == tenantId && (s.Name == "الصالة" || s.Name == "Floor"))
            .Select(s => s.EntityTypeId)
            .Distinct()
            .ToListAsync(ct);

        // Unkeyed types with the seeded table name "Table" / "طاولة". Ordered for determinism.
        var named = await db.EntityTypes.AsNoTracking()
            .Where(e => e.TenantId == tenantId && e.BootstrapKey == null
                && (e.NameEn == "Table" || e.NameAr == "طاولة"))
            .OrderByDescending(e => e.IsActive)
            .ThenBy(e => e.CreatedAt)
            .ThenBy(e => e.Id)
            .ToListAsync(ct);

        // Name alone could match a lookalike; only named types that hold data count as owners.
        var owners = new List<EntityType>();
        foreach (var candidate in named)
        {
            if (await OwnsDataAsync(db, candidate.Id, ct)) owners.Add(candidate);
        }

        // Floor screens decide when no type has the seeded name, or when named types exist but
        // none holds data and a floor screen is present.
        if (named.Count == 0 || (owners.Count == 0 && floorTypeIds.Count > 0))
        {
            // Fall back to the type the floor screens draw.
            if (floorTypeIds.Count > 1)
                return new TableTypePick(null,
                    "Floor screens draw several types and none has the seeded name");

            // With no floor screen and no named type, a tenant whose only table-like type was
            // renamed is reported rather than silently marked as having nothing.
            if (floorTypeIds.Count == 0)
            {
                // No floor screen: a renamed type with table states that holds data is ambiguous;
                // otherwise there is nothing to stamp.
                return await HoldsARenamedTableTypeAsync(db, tenantId, ct)
                    ? new TableTypePick(null,
                        "A type with table states holds data, but neither it nor a floor screen has the seeded name")
                    : new TableTypePick(null, null);
            }

            // Exactly one floor type here; it yields null when that type is already keyed or
            // belongs to another tenant, and then nothing is stamped.
            var lone = floorTypeIds[0];
            return new TableTypePick(
                await db.EntityTypes.AsNoTracking()
                    .Where(e => e.TenantId == tenantId && e.Id == lone && e.BootstrapKey == null)
                    .Select(e => (Guid?)e.Id)
                    .FirstOrDefaultAsync(ct),
                null);
        }

        // With no owner the first named type is taken; a sole owner is stamped; several owners are
        // decided only when exactly one of them is drawn by a floor screen.
        var drawn = owners.Where(o => floorTypeIds.Contains(o.Id)).ToList();
        // For example, named [A, B] with owners [A, B] and only B drawn by a floor screen picks B;
        // with neither or both drawn, the tenant stays undecided.
        var chosen = owners.Count switch
        {
            0 => named[0],
            1 => owners[0],
            _ => drawn.Count == 1 ? drawn[0] : null,
        };
        return chosen is { } type
            ? new TableTypePick(type.Id, null)
            : new TableTypePick(null, "Several types with this name hold tables");
    }

    /// <summary>
    /// Whether an unkeyed type of the tenant, under any name, declares the Available and Occupied
    /// states and holds data.
    /// </summary>
    private static async Task<bool> HoldsARenamedTableTypeAsync(
        ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        var candidates = await db.EntityTypes.AsNoTracking()
            .Where(e => e.TenantId == tenantId && e.BootstrapKey == null)
            .ToListAsync(ct);
        foreach (var candidate in candidates)
        {
            var names = candidate.DeclaredStateNames();
            // Both state names must be declared; a type with only one of them does not count.
            if (names.Contains("Available") && names.Contains("Occupied")
                && await OwnsDataAsync(db, candidate.Id, ct))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether anything points at a type: an instance of it, or a screen that draws it. Existence,
    /// not a count.
    /// </summary>
    private static async Task<bool> OwnsDataAsync(ITenantDbContext db, Guid typeId, CancellationToken ct)
    {
        // Instances are checked first; screens are queried only when there are none.
        var owns = await db.EntityInstances.AsNoTracking()
            .AnyAsync(i => i.EntityTypeId == typeId, ct);
        if (!owns)
        {
            owns = await db.EntityScreens.AsNoTracking()
                .AnyAsync(s => s.EntityTypeId == typeId, ct);
        }
        return owns;
    }

    // An audit row for a stamp, naming the stamped type and the bundle key.
    internal static AuditLogEntry StampRow(Guid tenantId, Guid typeId, string bundleKey, Guid? actorUserId) =>
        AuditLogEntry.Create(actorUserId ?? Guid.Empty, StampedAction,
            JsonSerializer.Serialize(new { typeId, bundleKey }), tenantId: tenantId);

    private static void RecordSkip(ITenantDbContext db, Guid tenantId, string reason, ILogger logger)
    {
        db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, SkippedAction,
            JsonSerializer.Serialize(new { reason }), tenantId: tenantId));
        logger.LogWarning("Table type key: tenant {TenantId} left unstamped: {Reason}", tenantId, reason);
    }

    // The picked type id, or the reason the tenant is left undecided.
    public sealed record TableTypePick(Guid? TypeId, string? Undecided);
}
