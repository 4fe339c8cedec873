/*
 * Builds a production plan: for each requested product and planned quantity it loads the tenant's
 * recipes, converts every recipe line to the ingredient's base unit, multiplies by the planned
 * quantity and sums the results per ingredient. It then reads branch stock for those ingredients,
 * optionally narrowed to one branch and one store, to get on-hand totals, a unit cost from
 * StockCostBasis and a store attribution from ReportRowStores. Each ingredient row reports its
 * shortage, sufficiency and estimated cost, and the rows are sorted and totalled. Empty input, no
 * recipes, or no usable recipe lines all return an empty plan with zero totals.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Inventory.Queries.Reports;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class ProductionPlanQueryHandler : IRequestHandler<ProductionPlanQuery, ProductionPlanResultDto>
{
    /// <summary>
    /// Supplies the TenantId that scopes the recipe and branch stock queries.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ProductionPlanQueryHandler> _logger;

    public ProductionPlanQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ProductionPlanQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<ProductionPlanResultDto> Handle(ProductionPlanQuery request, CancellationToken ct)
    {
        // A null or empty product list returns before any database access.
        if (request.Products == null || request.Products.Count == 0)
        {
            _logger.LogInformation("Production plan requested with no products; returning empty plan.");
            return new ProductionPlanResultDto(new List<IngredientRequirementDto>(), 0, 0, 0, 0, "EGP");
        }

        _logger.LogInformation("Generating production plan. Products={Count}, BranchId={BranchId}",
            request.Products.Count, request.BranchId);

        // 1. Load recipes for all requested products in one query
        var productIds = request.Products.Select(p => p.ProductId).ToList();
        // ToDictionary throws on a repeated ProductId, so each product must appear only once in
        // the request.
        var plannedMap = request.Products.ToDictionary(p => p.ProductId, p => p.PlannedQuantity);

        var recipes = await _db.ProductRecipes.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId && productIds.Contains(r.ProductId))
            .ToListAsync(ct);

        if (recipes.Count == 0)
        {
            return new ProductionPlanResultDto(new List<IngredientRequirementDto>(), 0, 0, 0, 0, "EGP");
        }

        // 2. Collect all unique ingredient items + UoM ids.
        var ingredientItemIds = new HashSet<Guid>(recipes.Select(r => r.InventoryItemId));
        // Recipe units are collected first; the ingredients' base units can only be added once the
        // items are loaded.
        var allUomIds = new HashSet<Guid>(recipes.Select(r => r.UomId));

        var ingredients = await _db.InventoryItems.AsNoTracking()
            .Where(i => ingredientItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        var baseUomIds = new HashSet<Guid>(ingredients.Values.Select(i => i.BaseUomId));
        allUomIds.UnionWith(baseUomIds);

        var uoms = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => allUomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);

        // 3. Compute required quantity per ingredient
        var requiredByIngredient = new Dictionary<Guid, decimal>();
        foreach (var recipe in recipes)
        {
            // A recipe line is skipped, not treated as an error, if its product, ingredient or
            // either unit cannot be matched.
            if (!plannedMap.TryGetValue(recipe.ProductId, out var plannedQty))
            {
                continue;
            }
            if (!ingredients.TryGetValue(recipe.InventoryItemId, out var item))
            {
                continue;
            }
            if (!uoms.TryGetValue(recipe.UomId, out var recipeUom) ||
                !uoms.TryGetValue(item.BaseUomId, out var baseUom))
            {
                continue;
            }

            // Recipe qty in recipe's UoM × factor → base UoM
            var qtyInBaseUom = InventoryCalculations.ToBaseQuantity(recipe.Quantity, recipeUom.ConversionFactor, baseUom.ConversionFactor);
            // This is the per-product base quantity scaled by the planned count, e.g. 0.25 base
            // units per product with 40 planned gives 10.
            var required = qtyInBaseUom * plannedQty;

            // Recipe lines of different products that use the same ingredient add up into one
            // requirement.
            if (requiredByIngredient.ContainsKey(recipe.InventoryItemId))
            {
                requiredByIngredient[recipe.InventoryItemId] += required;
            }
            else
            {
                requiredByIngredient[recipe.InventoryItemId] = required;
            }
        }

        // This is reached when every recipe line was skipped.
        if (requiredByIngredient.Count == 0)
        {
            return new ProductionPlanResultDto(new List<IngredientRequirementDto>(), 0, 0, 0, 0, "EGP");
        }

        var bsQuery = _db.BranchStocks.AsNoTracking()
            .Where(bs => bs.TenantId == _tenant.TenantId
                      && requiredByIngredient.Keys.Contains(bs.InventoryItemId));
        // With neither filter set, stock from every branch and store of the tenant is pooled.
        if (request.BranchId is { } filterBranch)
        {
            bsQuery = bsQuery.Where(bs => bs.BranchId == filterBranch);
        }
        if (request.StoreId is { } filterStore)
        {
            bsQuery = bsQuery.Where(bs => bs.StoreId == filterStore);
        }
        // Each row carries a flag that is true when its store exists as an active selling store.
        var stockRows = await bsQuery
            .Select(bs => new
            {
                bs.InventoryItemId,
                bs.StoreId,
                bs.CurrentStock,
                bs.CostPrice,
                Selling = _db.Stores.Any(s => s.Id == bs.StoreId
                                              && s.IsSellingStore
                                              && s.IsActive),
            })
            .ToListAsync(ct);

        // OnHand sums CurrentStock over all matched rows of an item, and UnitCost is left to
        // StockCostBasis.Of over each row's stock, cost price and selling flag.
        var stockByItem = stockRows
            .GroupBy(r => r.InventoryItemId)
            .ToDictionary(g => g.Key,
                g => (OnHand: g.Sum(r => r.CurrentStock),
                      UnitCost: StockCostBasis.Of(g.Select(r => new StockCostBasis.Row(r.CurrentStock, r.CostPrice, r.Selling)).ToList())));

        // Store attribution: rows holding stock, plus the selling-store rows
        // of items that are held nowhere.
        var held = stockRows
            .Where(r => r.CurrentStock != 0)
            .Select(r => r.InventoryItemId)
            .ToHashSet();
        // Rows with nonzero stock attribute the item; an item with no nonzero stock anywhere falls
        // back to its selling-store rows.
        var storeByItem = await ReportRowStores.ForAsync(
            _db,
            stockRows.Where(r => r.CurrentStock != 0 || (!held.Contains(r.InventoryItemId) && r.Selling))
                     .Select(r => (r.InventoryItemId, r.StoreId)),
            ct);

        // 4. Build per-item result
        var ingredientDtos = new List<IngredientRequirementDto>();
        foreach (var kvp in requiredByIngredient)
        {
            if (!ingredients.TryGetValue(kvp.Key, out var item))
            {
                continue;
            }

            var uom = uoms.TryGetValue(item.BaseUomId, out var u) ? u.Name : "unit";
            // An ingredient with no stock rows gets zero on hand and zero cost, so its whole
            // requirement becomes shortage and its estimated cost is 0.
            var (onHand, unitCost) = stockByItem.TryGetValue(kvp.Key, out var stock) ? stock : (0m, 0m);
            // Required 10 with 4 on hand gives shortage 6 and not sufficient; with 12 on hand it
            // gives shortage 0 and sufficient.
            var shortage = Math.Max(0m, kvp.Value - onHand);
            var isSufficient = kvp.Value <= onHand;
            // Each row's cost is rounded to 4 decimals, and the sum of these rounded values is
            // rounded again for the total.
            var estimatedCost = Math.Round(kvp.Value * unitCost, 4, MidpointRounding.AwayFromZero);
            var ownership = ReportRowStores.Of(storeByItem, kvp.Key);

            ingredientDtos.Add(new IngredientRequirementDto(
                kvp.Key,
                item.NameAr,
                item.NameEn,
                kvp.Value,
                uom,
                onHand,
                shortage,
                isSufficient,
                estimatedCost,
                ownership.StoreId,
                ownership.StoreName,
                ownership.StoreNames));
        }

        // 5. Sort: shortages first (by shortage desc), then sufficient (by cost desc)
        ingredientDtos = ingredientDtos
            .OrderByDescending(i => i.Shortage)
            .ThenByDescending(i => i.EstimatedCost)
            .ToList();

        // Each row counts as either sufficient or short, so these two counts add up to the row
        // count.
        var sufficientCount = ingredientDtos.Count(i => i.IsSufficient);
        var shortageCount = ingredientDtos.Count(i => !i.IsSufficient);
        var estimatedTotal = ingredientDtos.Sum(i => i.EstimatedCost);

        return new ProductionPlanResultDto(
            ingredientDtos,
            ingredientDtos.Count,
            sufficientCount,
            shortageCount,
            Math.Round(estimatedTotal, 4, MidpointRounding.AwayFromZero),
            "EGP");
    }
}
