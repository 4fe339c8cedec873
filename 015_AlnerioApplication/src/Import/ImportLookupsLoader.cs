using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Inventory.Enums;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Import;

/// <summary>
/// Loads the tenant's full catalogue into <see cref="ImportLookups"/> once per
/// import — the pure matcher never touches the database (project rule 6). The
/// reads use the tenant global query filters plus an explicit tenant predicate
/// (rule 3) and NoTracking.
/// </summary>
public static class ImportLookupsLoader
{
    /// <param name="storeId">the import's store — scopes the stock-on-hand lookup.</param>
    /// <param name="clock">the business-day clock — fixes "today" for the daily
    /// conflict import (§8.11; <see cref="ImportLookups.Today"/>).</param>
    public static async Task<ImportLookups> LoadAsync(
        ITenantDbContext db, Guid tenantId, Guid storeId, TimeProvider clock, CancellationToken ct)
    {
        // Recipe links — to detect a component collision and skip replacing
        // unchanged ones (§8.8.1, rule 11). The whole catalogue's links, in one pass.
        var recipeRows = await db.ProductRecipes.AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .Select(r => new { r.ProductId, r.InventoryItemId, r.Quantity, r.UomId })
            .ToListAsync(ct);
        // The tuples are materialised once and reused for both the fingerprints and the component
        // map, so recipes are read from the database only once.
        var recipeLinks = recipeRows
            .Select(r => (r.ProductId, r.InventoryItemId, r.Quantity, r.UomId))
            .ToList();
        // Products with no recipe rows get no key here, so the fingerprint dictionary only holds
        // products that have at least one component.
        var fingerprints = recipeLinks
            .GroupBy(r => r.ProductId)
            .ToDictionary(
                g => g.Key,
                g => ImportMatcher.RecipeFingerprint(
                    g.Select(r => (r.InventoryItemId, r.Quantity, r.UomId))));
        // A product with no recipe gets an empty fingerprint plus a false has-recipe flag; the
        // flag, not the string, tells "no recipe" apart from any real fingerprint.
        var products = (await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenantId)
            .Select(p => new
            {
                p.Id, p.NameAr, p.NameEn, p.Barcode, p.ScaleCode, p.IsActive,
                p.Price, p.CategoryId, p.SoldBy, p.InventoryItemId,
                p.InventoryUnitFactor, p.TimedBlockMinutes, p.RowVersion,
                p.QuantityDecimals, p.UnitCode
            })
            .ToListAsync(ct))
            .Select(p => new LookupProduct(
                p.Id, p.NameAr, p.NameEn, p.Barcode, p.ScaleCode, p.IsActive, p.Price,
                p.CategoryId, p.SoldBy, p.InventoryItemId, p.InventoryUnitFactor,
                p.TimedBlockMinutes > 0, p.RowVersion,
                fingerprints.GetValueOrDefault(p.Id, string.Empty),
                fingerprints.ContainsKey(p.Id),
                p.QuantityDecimals, p.UnitCode))
            .ToList();

        var items = (await db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == tenantId)
            .Select(i => new
            {
                i.Id, i.NameAr, i.NameEn, i.SKU, i.Barcode, i.IsActive,
                i.TrackingMode, i.BaseUomId, i.RowVersion,
                i.ItemType, i.CostingMethod
            })
            .ToListAsync(ct))
            .Select(i => new LookupItem(
                i.Id, i.NameAr, i.NameEn, i.SKU, i.Barcode, i.IsActive,
                i.TrackingMode, i.BaseUomId, i.RowVersion,
                i.ItemType, i.CostingMethod))
            .ToList();

        var units = (await db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => u.TenantId == tenantId)
            .Select(u => new
            {
                u.Id, u.Name, u.NameAr, u.GroupName, u.ConversionFactor, u.IsBaseUnit
            })
            .ToListAsync(ct))
            .Select(u => new LookupUnit(
                u.Id, u.Name, u.NameAr, u.GroupName, u.ConversionFactor, u.IsBaseUnit))
            .ToList();

        // Inactive categories are left out, so a row naming one finds no match. Ordering by Id
        // keeps the list order stable between runs.
        var categories = (await db.Categories.AsNoTracking()
            .Where(c => c.TenantId == tenantId && c.IsActive)
            .OrderBy(c => c.Id)
            .Select(c => new { c.Id, c.NameAr, c.NameEn })
            .ToListAsync(ct))
            .Select(c => new LookupCategory(c.Id, c.NameAr, c.NameEn))
            .ToList();

        // Only the import's store is read. An item with no stock row at that store has no key, so
        // lookups must treat a missing key as its own case. ToDictionaryAsync throws if one store
        // holds two rows for the same item.
        var stockOnHand = await db.BranchStocks.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.StoreId == storeId)
            .ToDictionaryAsync(s => s.InventoryItemId, s => s.CurrentStock, ct);

        // Product → branch assignment, for the daily conflict file's gate (§8.11.1).
        var assignRows = (await db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.IsActive)
            .Select(a => new { a.ProductId, a.BranchId })
            .ToListAsync(ct));
        // Only active assignments are kept; a product with none has no key rather than an empty
        // list. A product assigned to several branches lists each branch once per active row.
        var assignments = assignRows.GroupBy(a => a.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.Select(a => a.BranchId).ToList());

        // Product → the inventory items its recipe consumes.
        var componentsByProduct = recipeLinks.GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.Select(r => r.InventoryItemId).ToList());

        // "Today" on the business-day calendar (skew-configured), so the daily
        // conflict check agrees with the editor across test/UAT/prod (§8.11).
        var today = (await BusinessCalendar.LoadAsync(db, tenantId, clock, ct)).Today();

        // Every lookup is built before this point; from here on the import makes no further
        // database reads.
        return new ImportLookups(products, items, units, categories, stockOnHand,
            new ImportSaleFacts(assignments, componentsByProduct), today);
    }
}
