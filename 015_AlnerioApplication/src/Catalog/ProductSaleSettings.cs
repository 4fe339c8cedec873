using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog;

/// <summary>
/// How a product is sold — its sale way, unit and decimals, scale code, timing and station — and
/// the rules that keep it coherent with its inventory items and daily quantities (CHK-38, CHK-39).
/// </summary>
public static class ProductSaleSettings
{
    // Sale-way ⇄ inventory-item coherence reasons — stable wire contracts.
    public const string SerialFactorConflict = "SERIAL_FACTOR_CONFLICT";
    public const string SoldBySerialConflict = "SOLD_BY_SERIAL_CONFLICT";

    public readonly record struct SaleWay(ProductSoldBy SoldBy, string UnitCode, int QuantityDecimals)
    {
        public static SaleWay Of(Product product) =>
            new(product.SoldBy, product.UnitCode, product.QuantityDecimals);
    }

    // Daily-quantity coherence reasons (CHK-39).
    public const string DailyAvailabilityActive = "DAILY_AVAILABILITY_ACTIVE";
    public const string DailyAvailabilityItemShared = "DAILY_AVAILABILITY_ITEM_SHARED";

    /// <summary>
    /// CHK-38, save path: moves how a product is sold. Null fields keep their current value; a
    /// missing unit or decimals keep the current ones only while the sale way stays the same, and
    /// the current decimals carry over only when that way is not by unit.
    /// </summary>
    public static void Apply(
        Product product, ProductSoldBy? soldBy, string? unitCode, int? quantityDecimals, decimal? inventoryUnitFactor)
    {
        // Nothing is touched unless the caller sent at least one sale-way field; a factor alone
        // skips SetSoldBy entirely.
        if (soldBy is not null || unitCode is not null || quantityDecimals is not null)
        {
            var newSoldBy = soldBy ?? product.SoldBy;
            // The current unit and decimals are only meaningful for the current way, so they carry
            // over only when the way stays the same.
            var sameWay = newSoldBy == product.SoldBy;
            product.SetSoldBy(
                newSoldBy,
                unitCode ?? (sameWay ? product.UnitCode : null),
                quantityDecimals ?? (sameWay && newSoldBy != ProductSoldBy.Unit
                    ? product.QuantityDecimals : null));
        }

        if (inventoryUnitFactor is { } factor) product.SetInventoryUnitFactor(factor);
    }

    /// <summary>The sale-way change's before/after, reusable by create and update commands (§3.35).</summary>
    public static void AuditSaleWay(
        IAuditOutcome audit, Product product, ProductSoldBy? soldBy, string? unitCode, int? quantityDecimals,
        SaleWay? before = null)
    {
        // Uses the same "any field sent" test as Apply, so the audit shows a sale-way change
        // exactly when Apply attempted one.
        if (soldBy is null && unitCode is null && quantityDecimals is null) return;
        audit.Set("soldBy", product.SoldBy);
        audit.Set("unitCode", product.UnitCode);
        audit.Set("quantityDecimals", product.QuantityDecimals);
        // Without a before snapshot only after values are recorded; with one, a before value is
        // written only for fields that actually changed.
        if (before is not { } old) return;
        if (old.SoldBy != product.SoldBy) audit.Before("soldBy", old.SoldBy);
        if (old.UnitCode != product.UnitCode) audit.Before("unitCode", old.UnitCode);
        if (old.QuantityDecimals != product.QuantityDecimals) audit.Before("quantityDecimals", old.QuantityDecimals);
    }

    /// <summary>
    /// CHK-38: the scale code — the value that identifies a sold-by-weight product — checked for
    /// uniqueness before the command's save reports a raw unique-index violation. Only active
    /// products collide.
    /// </summary>
    public static async Task ApplyScaleCodeAsync(
        ITenantDbContext db, Product product, string? scaleCode, CancellationToken ct)
    {
        if (scaleCode is null) return;
        product.SetScaleCode(scaleCode); // empty clears

        // The setter may turn an empty string into no code; after clearing there is nothing to
        // check for uniqueness.
        if (product.ScaleCode is not { } code) return;
        var taken = await db.Products.AsNoTracking()
            .AnyAsync(p => p.TenantId == product.TenantId && p.IsActive && p.Id != product.Id
                && p.ScaleCode == code, ct);
        if (taken) throw new DomainException(
            "SCALE_CODE_TAKEN", $"Another active product already has scale code {code}.") { Details = new { scaleCode = code } };
    }

    /// <summary>
    /// CHK-38 on the admin path: the timing of a product sold by time. A zero block clears the
    /// timing; otherwise the timing is set and refused while any recipe line exists, since a timed
    /// product draws no stock. A null field keeps its current value. Runs before the command's
    /// single save.
    /// </summary>
    public static async Task ApplyTimingAsync(
        ITenantDbContext db, Product product, int? blockMinutes, int? minimumMinutes, int? graceMinutes,
        CancellationToken ct)
    {
        if (blockMinutes is null && minimumMinutes is null && graceMinutes is null) return;
        // A null block falls back to the stored block, so changing only the minimum or grace keeps
        // the product timed, or clears it if the stored block is zero.
        var block = blockMinutes ?? product.TimedBlockMinutes;
        if (block == 0) product.ClearTimed();
        else
        {
            product.SetTimed(block, minimumMinutes ?? product.TimedMinimumMinutes,
                graceMinutes ?? product.TimedGraceMinutes);
            // The recipe check runs after SetTimed has already changed the tracked entity; the
            // throw is relied on to stop the command's single save.
            if (await db.ProductRecipes.AsNoTracking().AnyAsync(r => r.ProductId == product.Id, ct))
                throw new DomainException("TIMED_PRODUCT_INVALID",
                    "A timed product draws no stock — clear its recipe first.")
                    { Details = new { reason = "recipe" } };
        }
    }

    /// <summary>
    /// CHK-38 on the admin path (§4.43): the entity type a timed product is used at. It applies to
    /// timed products only and a null id leaves it untouched; an id that is not an entity type of
    /// this tenant is refused before it reaches the constraint.
    /// </summary>
    public static async Task ApplyStationTypeAsync(
        ITenantDbContext db, Product product, Guid? stationEntityTypeId, CancellationToken ct)
    {
        // A non-timed product ignores the id silently rather than refusing it.
        if (stationEntityTypeId is not { } id || !product.IsTimed) return;
        // Guid.Empty skips the lookup and is passed straight to SetStationEntityType.
        if (id != Guid.Empty && !await db.EntityTypes.AsNoTracking().AnyAsync(t => t.Id == id, ct))
            throw new NotFoundException(nameof(EntityType), id);
        product.SetStationEntityType(id);
    }

    /// <summary>
    /// The two rules of the coherence, on plain values (§4.1).
    /// A factor other than 1 on a serial-tracked linked item is refused first, whatever the sale
    /// way; otherwise a sale way other than by unit is refused when the linked item or any recipe
    /// item is serial-tracked.
    /// </summary>
    public static string? SerialRefusal(
        ProductSoldBy soldBy, decimal factor, string? linkedTracking, IEnumerable<string> recipeTrackings)
    {
        // The factor rule comes before the sale-way check, so a linked serial item with factor 2
        // reports SERIAL_FACTOR_CONFLICT even when sold by unit.
        if (linkedTracking == "Serial" && factor != decimal.One)
            return SerialFactorConflict;
        if (soldBy == ProductSoldBy.Unit) return null;
        return linkedTracking == "Serial" || recipeTrackings.Contains("Serial")
            ? SoldBySerialConflict
            : null;
    }

    /// <summary>
    /// CHK-38 on the admin path: a serial-tracked item is drawn one serial — one physical unit — at a
    /// time, so a product linked to or made from a serial-tracked item is refused a sale way other
    /// than by unit, and a linked serial item is refused a factor other than 1. The recipe items
    /// are taken from the command when given, otherwise read from the stored recipe.
    /// </summary>
    public static async Task EnsureNotSerialAsync(
        ITenantDbContext db, Product product, IReadOnlyCollection<Guid>? recipeItemIds, CancellationToken ct)
    {
        var linkedTracking = product.InventoryItemId is { } linked
            ? await db.InventoryItems.AsNoTracking().Where(i => i.Id == linked).Select(i => i.TrackingMode)
                .FirstOrDefaultAsync(ct)
            : null;
        var recipeTrackings = new List<string>();
        // Recipe tracking is read only when the sale way is not by unit, because SerialRefusal
        // returns before looking at recipe items in that case.
        if (product.SoldBy != ProductSoldBy.Unit)
        {
            // An empty list from the command is used as given and is not replaced by the stored
            // recipe, so it clears the recipe items from the check.
            var itemIds = recipeItemIds?.ToList()
                ?? await db.ProductRecipes.AsNoTracking().Where(r => r.ProductId == product.Id)
                    .Select(r => r.InventoryItemId).ToListAsync(ct);
            if (itemIds.Count > 0)
                recipeTrackings = await db.InventoryItems.AsNoTracking().Where(i => itemIds.Contains(i.Id))
                    .Select(i => i.TrackingMode).ToListAsync(ct);
        }
        var rule = SerialRefusal(product.SoldBy, product.InventoryUnitFactor, linkedTracking, recipeTrackings);
        switch (rule)
        {
            case SerialFactorConflict:
                throw new DomainException(SerialFactorConflict,
                        "A serial-tracked item is drawn one serial per unit sold: set «drawn per unit» back to 1.")
                    { Details = new { inventoryUnitFactor = product.InventoryUnitFactor } };
            case SoldBySerialConflict:
                throw new DomainException(SoldBySerialConflict,
                    "A product sold by weight or length cannot use a serial-tracked item: a serial is one physical unit.");
        }
    }

    /// <summary>
    /// CHK-39: while a product has an ACTIVE daily quantity in any branch, its unit, its timing
    /// and its item's tracking are frozen, and no other product with daily quantities in those
    /// branches may draw the same item
    /// (<see cref="Catalog.ProductSaleSettings.DailyAvailabilityActive"/> carries the reason).
    /// </summary>
    public static async Task EnsureDailyAvailabilityAllowsAsync(
        ITenantDbContext db, Product product, string originalUnitCode, CancellationToken ct)
    {
        var branches = await db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.ProductId == product.Id && a.IsActive).Select(a => a.BranchId).ToListAsync(ct);
        // Without an active daily quantity in any branch, none of the freezes or the sharing rule
        // apply.
        if (branches.Count == 0) return;

        // Unit change is compared with the unit read before the command applied its edits, so the
        // caller must capture it before Apply runs.
        string? reason =
            DailyRefusalReason(
                product.UnitCode != originalUnitCode,
                product.IsTimed,
                product.InventoryItemId is { } linked
                    ? await db.InventoryItems.AsNoTracking().Where(i => i.Id == linked).Select(i => i.TrackingMode)
                        .FirstOrDefaultAsync(ct)
                    : null);
        switch (reason)
        {
            case "unit":
                throw Active(reason, "Switch off this product's daily quantities before changing how it is sold.");
            case "serial":
                throw Active(reason, "A product with daily quantities cannot draw a serial-tracked item.");
            case "timed":
                throw Active(reason, "A product with daily quantities cannot be sold by time.");
        }
        // The sharing check runs only after the product itself passes, and only with the branches
        // where this product's own daily quantity is active.
        if (product.InventoryItemId is { } itemId)
            await EnsureItemNotSharedAsync(db, product.Id, itemId, branches, ct);
    }

    /// <summary>
    /// CHK-39: refuses when another product with an active daily quantity in one of these branches
    /// draws the same inventory item.
    /// </summary>
    public static async Task EnsureItemNotSharedAsync(
        ITenantDbContext db, Guid productId, Guid itemId, IReadOnlyCollection<Guid> branches, CancellationToken ct)
    {
        var collision = await (
            from availability in db.ProductDailyAvailabilities.AsNoTracking()
            join p in db.Products.AsNoTracking() on availability.ProductId equals p.Id
            where availability.IsActive && availability.ProductId != productId
                && branches.Contains(availability.BranchId) && p.InventoryItemId == itemId
            select availability.Id).AnyAsync(ct);
        if (collision) throw new DomainException(
            DailyAvailabilityItemShared, "Another product with daily quantities in this branch draws the same inventory item.");
    }
    /// <summary>
    /// All three freeze reasons share the DAILY_AVAILABILITY_ACTIVE code; the reason in Details
    /// tells them apart.
    /// </summary>
    private static DomainException Active(string reason, string message) =>
        new(DailyAvailabilityActive, message) { Details = new { reason } };

    /// <summary>The rules of the active-availability guard, on plain values. A unit change is
    /// reported before anything else; a timed product is timed whatever its unit became; the
    /// item's tracking mode is reported last.</summary>
    public static string? DailyRefusalReason(bool unitChanged, bool isTimed, string? linkedTracking)
    {
        if (unitChanged) return "unit";
        // Timing is checked before tracking, so a timed product that also draws a serial item
        // reports "timed", not "serial".
        if (isTimed) return "timed";
        return linkedTracking == "Serial" ? "serial" : null;
    }
}

/// <summary>CHK-39: a POS write to a product is a write to the product — it stamps the product
/// the way the command does, timestamped by the injected TimeProvider.</summary>
public static class ProductTouch
{
    public static async Task MarkAsync(ITenantDbContext db, TimeProvider clock, Guid productId, CancellationToken ct)
    {
        // Loaded tracked, not AsNoTracking, so the Touch stamp is saved by the caller's
        // SaveChanges.
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
                      ?? throw new NotFoundException(nameof(Product), productId);
        // UtcDateTime gives a DateTime with Kind Utc; using the injected clock keeps the stamp
        // testable.
        product.Touch(clock.GetUtcNow().UtcDateTime);
    }
}
