/*
 * Loads one product of the current tenant and builds a ProductDto from a series of read-only
 * queries run one after another on the same context. It reads the product row and its recipe rows,
 * then finds a tracking mode from the product's own inventory item or, failing that, from a recipe
 * ingredient. For recipe products it lists the ingredients with their names, units and
 * substitutes, flagging each substitute's availability. It then reads an image version and the
 * item's stock at the current branch. Later steps reuse values from earlier ones, such as
 * hasRecipe and serialInventoryItemId.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>Get a single product by id, with its tracking mode, recipe, image version and branch stock.</summary>
public class GetProductQueryHandler : IRequestHandler<GetProductQuery, ProductDto>
{
    /// <summary>
    /// Supplies the tenant id that filters most queries and the optional branch id that turns on
    /// the substitute-availability check and the stock lookup.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetProductQueryHandler> _logger;

    public GetProductQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<GetProductQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Every query uses AsNoTracking, so no entity is attached to the context, and each query
    /// receives the cancellation token.
    /// </summary>
    public async Task<ProductDto> Handle(GetProductQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting product {ProductId}", request.ProductId);
        // Filtering on both id and tenant means a product that belongs to another tenant raises
        // the same NotFoundException as an id that does not exist.
        var product = await _db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("Product", request.ProductId);

        // Recipe = the product's ingredient list (InventoryItem + UoM per item).
        var recipes = await _db.ProductRecipes.AsNoTracking()
            .Where(r => r.ProductId == product.Id && r.TenantId == _tenant.TenantId)
            .ToListAsync(ct);
        // True when at least one recipe row exists; it gates both the fallback tracking lookup and
        // the ingredient list.
        var hasRecipe = recipes.Count > 0;

        // Serial tracking — taken from the product's own inventory item.
        string? trackingMode = null;
        bool trackedBySerial = false;
        Guid? serialInventoryItemId = null;
        // The product's own inventory item takes precedence, so recipe ingredients are never
        // consulted for tracking when it is set. An id that matches no inventory item leaves
        // trackingMode null and trackedBySerial false.
        if (product.InventoryItemId is Guid inventoryItemId)
        {
            trackingMode = await _db.InventoryItems.AsNoTracking()
                .Where(i => i.Id == inventoryItemId)
                .Select(i => i.TrackingMode)
                .FirstOrDefaultAsync(ct);
            // Exact, case-sensitive comparison: only the string "Serial" sets the flag.
            trackedBySerial = trackingMode == "Serial";
            serialInventoryItemId = trackedBySerial ? inventoryItemId : null;
        }
        else if (hasRecipe)
        {
            // Recipe product without an own inventory item — the first
            // ingredient's inventory item supplies the tracking mode.
            var synth = await _db.ProductRecipes.AsNoTracking()
                .Where(r => r.ProductId == product.Id && r.TenantId == _tenant.TenantId)
                .Join(_db.InventoryItems.AsNoTracking(),
                    r => r.InventoryItemId, i => i.Id,
                    (r, i) => new { i.Id, i.TrackingMode })
                .FirstOrDefaultAsync(ct);
            // Null when no recipe row joins to an existing inventory item, and the tracking fields
            // then keep their defaults. The join has no ordering, so the database decides which
            // ingredient counts as first.
            if (synth is not null)
            {
                trackingMode = synth.TrackingMode;
                trackedBySerial = synth.TrackingMode == "Serial";
                serialInventoryItemId = trackedBySerial ? synth.Id : null;
            }
        }

        // Stays null rather than empty for products without recipe rows.
        List<RecipeIngredientDto>? recipe = null;
        if (hasRecipe)
        {
            // Substitute availability is checked against the branch's selling store.
            var substituteStoreId = _tenant.BranchId is Guid branchId
                ? await StoreDirectory.SellingStoreIdAsync(_db, _tenant.TenantId, branchId, ct)
                : (Guid?)null;

            recipe = [];
            // Distinct ids keep the Contains lists short, and ingredients that repeat across rows
            // map to a single dictionary entry.
            var itemIds = recipes.Select(r => r.InventoryItemId).Distinct().ToList();
            var uomIds = recipes.Select(r => r.UomId).Distinct().ToList();

            // Inventory item names — one query for the ingredient set.
            var items = await _db.InventoryItems.AsNoTracking()
                .Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.NameAr, i.NameEn })
                .ToDictionaryAsync(i => i.Id, i => (i.NameAr, i.NameEn), ct);

            // UoM names per recipe row.
            var uoms = await _db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => uomIds.Contains(u.Id))
                .Select(u => new { u.Id, u.NameAr, u.Name })
                .ToDictionaryAsync(u => u.Id, u => (u.NameAr, u.Name), ct);

            // Issues one substitute query per recipe row, so a recipe with four ingredients makes
            // four round trips. Availability is evaluated in the database through the Any
            // subquery.
            foreach (var r in recipes)
            {
                // Substitutes for this ingredient, each flagged as available when
                // the substitute store holds stock of it; without a store every
                // substitute counts as available.
                var subs = await _db.RecipeSubstituteOptions.AsNoTracking()
                    .Where(o => o.ProductRecipeId == r.Id)
                    .OrderBy(o => o.SortOrder)
                    .Select(o => new RecipeSubstituteDto(
                        o.Id, o.SubstituteInventoryItemId,
                        o.SubstituteInventoryItem.NameAr, o.SubstituteInventoryItem.NameEn,
                        o.PriceAdjustment, o.SortOrder,
                        substituteStoreId == null
                            || _db.BranchStocks.Any(bs =>
                                bs.StoreId == substituteStoreId
                                && bs.InventoryItemId == o.SubstituteInventoryItemId
                                && bs.CurrentStock > 0)))
                    .ToListAsync(ct);

                // Ingredient and unit names that are missing from the lookups fall back to empty
                // strings instead of failing the whole query.
                recipe.Add(new RecipeIngredientDto(
                    r.Id, r.InventoryItemId,
                    r.Quantity, r.UomId,
                    r.RemovalPriceAdjustment, subs,
                    items.TryGetValue(r.InventoryItemId, out var name) ? name.NameAr : "",
                    items.TryGetValue(r.InventoryItemId, out name) ? name.NameEn : "",
                    uoms.TryGetValue(r.UomId, out var uom) ? uom.NameAr : "",
                    uoms.TryGetValue(r.UomId, out uom) ? uom.Name : ""));
            }
        }

        // Null when the product has no image row, which makes the DTO's has-image flag false. No
        // ordering is applied if several rows match.
        var imageVersion = await _db.ProductImages.AsNoTracking()
            .Where(i => i.ProductId == product.Id && i.TenantId == _tenant.TenantId)
            .Select(i => (int?)i.Version)
            .FirstOrDefaultAsync(ct);

        // Stock at the current branch: selling stores are summed into the stock
        // quantity; the other active stores holding stock are listed by name.
        decimal? stock = null;
        List<OtherStoreStockDto>? otherStoresStock = null;
        // The product's own item is preferred. Example: a recipe product with no own item whose
        // first ingredient X is serial-tracked gets its stock read for X. A recipe product whose
        // ingredient is not serial-tracked gets no stock at all.
        var orderItemId = product.InventoryItemId ?? serialInventoryItemId;
        // Both an item and a branch are required; otherwise stock and otherStoresStock stay null.
        if (orderItemId is Guid itemForStock
            && _tenant.BranchId is Guid branchForStock)
        {
            // The inner join drops stock rows whose store is inactive or belongs to another
            // tenant.
            var rows = await _db.BranchStocks.AsNoTracking()
                .Where(b => b.TenantId == _tenant.TenantId
                    && b.BranchId == branchForStock
                    && b.InventoryItemId == itemForStock)
                .Join(_db.Stores.AsNoTracking().Where(s => s.TenantId == _tenant.TenantId && s.IsActive),
                    b => b.StoreId, s => s.Id,
                    (b, s) => new { s.Id, s.Name, s.IsSellingStore, b.CurrentStock })
                .ToListAsync(ct);

            // Summing zero selling-store rows yields 0, not null. Example: selling stores holding
            // 3 and 2 give a stock of 5.
            stock = rows.Where(h => h.IsSellingStore).Sum(h => h.CurrentStock);

            // Lists only non-selling stores with positive stock, ordered by ordinal name
            // comparison so the order does not depend on culture.
            otherStoresStock = rows
                .Where(h => !h.IsSellingStore && h.CurrentStock > 0)
                .OrderBy(h => h.Name, StringComparer.Ordinal)
                .Select(h => new OtherStoreStockDto(h.Id, h.Name, h.CurrentStock))
                .ToList();
        }

        // The leading arguments are positional and must stay in the order of ProductDto's
        // parameters. The named ones that follow may sit after them, but the unnamed false must
        // keep its position.
        return new ProductDto(
            product.Id, product.NameAr, product.NameEn, product.ProductType,
            product.Price, product.Currency, product.CategoryId,
            product.Barcode, product.EtaItemCode,
            product.IsActive,
            product.InventoryItemId,
            trackingMode, trackedBySerial, serialInventoryItemId,
            hasRecipe, product.IsReturnable,
            imageVersion.HasValue, imageVersion,
            recipe,
            product.TileColor,
            SellingStoreStock: stock,
            OtherStores: otherStoresStock,
            SoldBy: product.SoldBy,
            UnitCode: product.UnitCode,
            QuantityDecimals: product.QuantityDecimals,
            InventoryUnitFactor: product.InventoryUnitFactor,
            ScaleCode: product.ScaleCode,
            TimedBlockMinutes: product.TimedBlockMinutes,
            TimedMinimumMinutes: product.TimedMinimumMinutes,
            TimedGraceMinutes: product.TimedGraceMinutes,
            false,
            StationEntityTypeId: product.StationEntityTypeId,
            RowVersion: product.RowVersion);
    }
}
