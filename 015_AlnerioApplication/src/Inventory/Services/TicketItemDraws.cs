/*
 * Works out how much of each inventory item a batch of order lines consumes, with one round of
 * queries for the whole batch instead of one per line. It loads recipe customizations, recipes and
 * direct product-to-item links first, then the referenced inventory items, then every unit of
 * measure those recipes and items need. Each line then resolves in memory: a direct link takes
 * precedence over recipes, and recipe rows honour per-line Remove and Substitute customizations.
 * Missing or inactive data produces a logged warning and a skipped draw rather than an exception.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Resolves the inventory draws a set of ticket lines would trigger, in bulk.
/// </summary>
public static class TicketItemDraws
{
    public sealed record LineRef(Guid OrderLineId, Guid ProductId, decimal Quantity);

    /// <summary>
    /// DirectFactor is filled only for draws from a direct product link and stays null for
    /// recipe-based draws, so callers can tell the two paths apart.
    /// </summary>
    public sealed record ItemDraw(
        Guid OrderLineId,
        InventoryItem Item,
        decimal BaseQuantity,
        decimal? DirectFactor = null);

    public static async Task<List<ItemDraw>> ResolveAsync(
        ITenantDbContext db,
        Guid tenantId,
        IReadOnlyList<LineRef> lines,
        ILogger logger,
        CancellationToken ct)
    {
        // An empty batch returns before any database query runs.
        if (lines.Count == 0)
            return [];

        var orderLineIds = lines.Select(l => l.OrderLineId).ToList();

        var customizations = await db.OrderLineRecipeCustomizations
            .AsNoTracking()
            .Where(c => orderLineIds.Contains(c.OrderLineId))
            .ToListAsync(ct);
        var customizationsByLine = customizations.ToLookup(c => c.OrderLineId);

        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();

        var recipes = await db.ProductRecipes
            .AsNoTracking()
            .Where(r => productIds.Contains(r.ProductId))
            .ToListAsync(ct);

        var directLinks = await db.Products
            .AsNoTracking()
            .Where(p => p.TenantId == tenantId
                        && productIds.Contains(p.Id)
                        && p.InventoryItemId != null)
            .Select(p => new { p.Id, ItemId = p.InventoryItemId!.Value, p.InventoryUnitFactor })
            .ToListAsync(ct);
        // Both dictionaries are keyed by product id, so a line resolves its linked item and its
        // unit factor with the same key.
        var directItemByProduct = directLinks.ToDictionary(p => p.Id, p => p.ItemId);
        var directFactorByProduct = directLinks.ToDictionary(p => p.Id, p => p.InventoryUnitFactor);

        // Without recipes or direct links no line can produce a draw, so the item and unit queries
        // are skipped.
        if (recipes.Count == 0 && directItemByProduct.Count == 0)
        {
            logger.LogDebug("No recipes or direct links found, skipping deduction");
            return [];
        }

        var uomIds = recipes.Select(r => r.UomId).Distinct().ToList();
        // Substitute item ids are included so that substituted items are loaded alongside the
        // recipe and direct-linked items.
        var inventoryItemIds = recipes.Select(r => r.InventoryItemId)
            .Union(directItemByProduct.Values)
            .Union(customizations
                .Where(c => c.Action == RecipeCustomizationAction.Substitute && c.SubstituteInventoryItemId.HasValue)
                .Select(c => c.SubstituteInventoryItemId!.Value))
            .Distinct()
            .ToList();

        var inventoryItems = await db.InventoryItems
            .AsNoTracking()
            .Where(i => inventoryItemIds.Contains(i.Id))
            .ToListAsync(ct);
        // Base units can only be collected after the items are loaded, because their ids come from
        // the items themselves.
        var allUomIds = uomIds.Union(inventoryItems.Select(i => i.BaseUomId)).Distinct().ToList();
        var uoms = await db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => allUomIds.Contains(u.Id))
            .ToListAsync(ct);

        var recipesByProduct = recipes.ToLookup(r => r.ProductId);
        var inventoryItemById = inventoryItems.ToDictionary(i => i.Id);
        var uomById = uoms.ToDictionary(u => u.Id);

        var draws = new List<ItemDraw>();

        foreach (var line in lines)
        {
            // A directly linked product never falls through to its recipes, even when it has some.
            if (directItemByProduct.TryGetValue(line.ProductId, out var directItemId))
            {
                if (!inventoryItemById.TryGetValue(directItemId, out var directItem))
                {
                    logger.LogWarning(
                        "Direct-linked inventory item {ItemId} not found for product {ProductId}, skipping",
                        directItemId, line.ProductId);
                    continue;
                }

                if (!directItem.IsActive)
                {
                    logger.LogWarning(
                        "Direct-linked inventory item {ItemId} is inactive, skipping deduction", directItemId);
                    continue;
                }

                // Serial-tracked items ignore the product's unit factor: a quantity of 3 always
                // draws 3. Otherwise a factor of 0.5 with a quantity of 3 draws 1.5.
                decimal directFactor = directItem.TrackingMode == "Serial"
                    ? 1m
                    : directFactorByProduct[line.ProductId];
                draws.Add(new ItemDraw(line.OrderLineId, directItem, line.Quantity * directFactor, DirectFactor: directFactor));
                continue;
            }

            // The lookup yields an empty sequence for a product without recipes, so such a line
            // adds no draws.
            foreach (var recipe in recipesByProduct[line.ProductId])
            {
                // Only the first customization that matches this recipe row on this line is
                // applied.
                var customization = customizationsByLine[line.OrderLineId]
                    .FirstOrDefault(c => c.ProductRecipeId == recipe.Id);

                Guid itemId = recipe.InventoryItemId;
                if (customization != null)
                {
                    if (customization.Action == RecipeCustomizationAction.Remove)
                        continue;
                    // A Substitute customization without a substitute item id leaves the recipe's
                    // own item in place.
                    if (customization.Action == RecipeCustomizationAction.Substitute
                        && customization.SubstituteInventoryItemId.HasValue)
                        itemId = customization.SubstituteInventoryItemId.Value;
                }

                if (!uomById.TryGetValue(recipe.UomId, out var recipeUom))
                {
                    logger.LogWarning(
                        "UOM {UomId} not found for recipe on product {ProductId}, skipping",
                        recipe.UomId, recipe.ProductId);
                    continue;
                }

                if (!inventoryItemById.TryGetValue(itemId, out var item))
                {
                    logger.LogWarning(
                        "Inventory item {ItemId} not found for recipe on product {ProductId}, skipping",
                        itemId, recipe.ProductId);
                    continue;
                }

                if (!item.IsActive)
                {
                    logger.LogWarning(
                        "Inventory item {ItemId} ({ItemName}) is inactive, skipping deduction",
                        item.Id, item.NameEn);
                    continue;
                }

                // The item's base unit is required, because the recipe quantity is converted into
                // it.
                if (!uomById.TryGetValue(item.BaseUomId, out var itemBaseUom))
                {
                    logger.LogWarning(
                        "Base UOM {UomId} not found for inventory item {ItemId}, skipping",
                        item.BaseUomId, itemId);
                    continue;
                }

                // The recipe quantity is per single product unit. If it converts to 0.2 base
                // units, a line quantity of 3 draws 0.6.
                var baseQty = InventoryCalculations.ToBaseQuantity(
                    recipe.Quantity, recipeUom.ConversionFactor, itemBaseUom.ConversionFactor);

                draws.Add(new ItemDraw(line.OrderLineId, item, baseQty * line.Quantity));
            }
        }

        return draws;
    }
}
