/*
 * Builds a cost summary for each product with a recipe, for the current tenant, and can be
 * narrowed to one product. Recipe lines are loaded first, then products, inventory items, branch
 * stock rows and units of measurement are each loaded in one batch query into maps keyed by id.
 * Stock rows for each item are reduced by StockCostBasis.Of to one cost per base unit, and StoreId
 * limits which rows count. Each recipe line is converted to its item's base unit and priced, and
 * the lines are summed per product and compared with the product price.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using BranchStockEntity = Alnerio.Domain.Inventory.Entities.BranchStock;
using InventoryItemEntity = Alnerio.Domain.Inventory.Aggregates.InventoryItem;
using ProductEntity = Alnerio.Domain.Catalog.Aggregates.Product;
using RecipeEntity = Alnerio.Domain.Inventory.Entities.ProductRecipe;
using UomEntity = Alnerio.Domain.Inventory.Entities.UnitOfMeasurement;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Rolls up the WAC-based cost of every product recipe into a per-product cost summary,
/// then computes food cost % against the menu price.
/// </summary>
public class RecipeCostQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<RecipeCostQueryHandler> logger) : IRequestHandler<RecipeCostQuery, List<RecipeCostDto>>
{
    public async Task<List<RecipeCostDto>> Handle(RecipeCostQuery request, CancellationToken ct)
    {
        logger.LogInformation("Getting recipe cost rollup, productId filter: {ProductId}", request.ProductId);

        IQueryable<RecipeEntity> query = db.ProductRecipes
            .AsNoTracking()
            .Where(r => r.TenantId == tenant.TenantId);

        if (request.ProductId.HasValue)
            query = query.Where(r => r.ProductId == request.ProductId.Value);

        List<RecipeEntity> recipes = await query.ToListAsync(ct);
        // Returning early here skips the four follow-up queries when no recipe lines match.
        if (recipes.Count == 0)
            return [];

        List<Guid> productIds = [.. recipes.Select(r => r.ProductId).Distinct()];
        Dictionary<Guid, ProductEntity> productMap = await db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        List<Guid> itemIds = [.. recipes.Select(r => r.InventoryItemId).Distinct()];
        Dictionary<Guid, InventoryItemEntity> itemMap = await db.InventoryItems
            .AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        IQueryable<BranchStockEntity> stockQuery = db.BranchStocks
            .AsNoTracking()
            .Where(bs => itemIds.Contains(bs.InventoryItemId));

        if (request.StoreId.HasValue)
            stockQuery = stockQuery.Where(bs => bs.StoreId == request.StoreId.Value);

        // Selling is worked out inside the same query for each stock row, so store flags need no
        // separate load. It is true only for an active selling store.
        var stockRows = await stockQuery
            .Select(bs => new
            {
                bs.InventoryItemId,
                bs.CurrentStock,
                bs.CostPrice,
                Selling = db.Stores.Any(s => s.Id == bs.StoreId && s.IsSellingStore && s.IsActive)
            })
            .ToListAsync(ct);

        // An item with no stock rows, for example because the StoreId filter removed them all,
        // gets no entry here and is priced at 0 per base unit below.
        Dictionary<Guid, decimal> costByItemId = stockRows
            .GroupBy(r => r.InventoryItemId)
            .ToDictionary(
                g => g.Key,
                g => StockCostBasis.Of(g.Select(r => new StockCostBasis.Row(r.CurrentStock, r.CostPrice, r.Selling)).ToList()));

        List<Guid> recipeUomIds = [.. recipes.Select(r => r.UomId).Distinct()];
        List<Guid> itemBaseUomIds = [.. itemMap.Values.Select(i => i.BaseUomId).Distinct()];
        List<Guid> allUomIds = [.. recipeUomIds.Union(itemBaseUomIds).Distinct()];

        Dictionary<Guid, UomEntity> uomMap = await db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => allUomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);

        List<RecipeCostDto> result = [.. recipes
            .GroupBy(r => r.ProductId)
            .Select(group =>
            {
                Guid productId = group.Key;
                // A product id with no loaded product drops the whole group by returning null, and
                // the later Where removes it.
                if (!productMap.TryGetValue(productId, out ProductEntity? product))
                    return null;

                List<RecipeCostLineDto> lines = [.. group.Select(line =>
                {
                    itemMap.TryGetValue(line.InventoryItemId, out InventoryItemEntity? item);
                    uomMap.TryGetValue(line.UomId, out UomEntity? recipeUom);
                    // When the item is missing, the recipe's own unit is used as the base, so both
                    // conversion factors come from the same unit.
                    Guid baseUomId = item?.BaseUomId ?? line.UomId;
                    uomMap.TryGetValue(baseUomId, out UomEntity? baseUom);

                    // A unit id missing from uomMap falls back to a factor of 1 rather than
                    // failing.
                    decimal recipeConversion = recipeUom?.ConversionFactor ?? 1m;
                    decimal baseConversion = baseUom?.ConversionFactor ?? 1m;
                    decimal baseQty = InventoryCalculations.ToBaseQuantity(line.Quantity, recipeConversion, baseConversion);

                    decimal costPerBase = costByItemId.TryGetValue(line.InventoryItemId, out decimal costPrice) ? costPrice : 0m;
                    // Each line is rounded to 4 places before summing. For example, 250 base units
                    // at 0.012 gives 3.0000.
                    decimal lineCost = Math.Round(baseQty * costPerBase, 4, MidpointRounding.AwayFromZero);

                    return new RecipeCostLineDto(
                        line.InventoryItemId,
                        item?.NameAr ?? string.Empty,
                        item?.NameEn ?? string.Empty,
                        line.Quantity,
                        recipeUom?.Name ?? string.Empty,
                        costPerBase,
                        lineCost);
                })];

                // The total is a sum of already-rounded line costs, so it can differ slightly from
                // pricing the whole recipe in one step.
                decimal totalRecipeCost = lines.Sum(l => l.LineCost);
                decimal menuPrice = product.Price;
                // For example, a total of 4.5 against a price of 15 gives 30.00%. A price of zero
                // or below reports 0% instead of dividing.
                decimal foodCostPercent = menuPrice > 0m
                    ? Math.Round((totalRecipeCost / menuPrice) * 100m, 2, MidpointRounding.AwayFromZero)
                    : 0m;
                // The margin is negative when the recipe costs more than the menu price.
                decimal grossMargin = Math.Round(menuPrice - totalRecipeCost, 4, MidpointRounding.AwayFromZero);

                return new RecipeCostDto(
                    productId,
                    product.NameAr,
                    product.NameEn,
                    menuPrice,
                    Math.Round(totalRecipeCost, 4, MidpointRounding.AwayFromZero),
                    foodCostPercent,
                    grossMargin,
                    lines);
            })
            .Where(dto => dto is not null)
            .Select(dto => dto!)
            .OrderByDescending(r => r.FoodCostPercent)];

        return result;
    }
}
