/*
 * Builds the point-of-sale product list for the current tenant: active products sorted by NameAr,
 * each enriched from lookups loaded up front. Every query filters by the tenant id and runs
 * without change tracking. The final projection reads only these in-memory dictionaries and sets,
 * so no database call is made per product.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Catalog;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>Handler for ListPosProductIndexQuery.</summary>
public class ListPosProductIndexQueryHandler : IRequestHandler<ListPosProductIndexQuery, List<ProductDto>>
{
    /// <summary>
    /// Supplies the TenantId used in every query, so no row from another tenant enters any lookup.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListPosProductIndexQueryHandler> _logger;

    public ListPosProductIndexQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ListPosProductIndexQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<ProductDto>> Handle(ListPosProductIndexQuery request, CancellationToken ct)
    {
        // Sorting is done by the database, and the returned list keeps this NameAr order.
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId && p.IsActive)
            .OrderBy(p => p.NameAr)
            .ToListAsync(ct);

        // Serial-tracked inventory items reached through a product's recipe.
        var serialRows = await _db.ProductRecipes.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId)
            .Join(_db.InventoryItems.AsNoTracking().Where(i => i.TenantId == _tenant.TenantId && i.TrackingMode == "Serial"),
                  r => r.InventoryItemId, i => i.Id, (r, i) => new { r.ProductId, InventoryItemId = i.Id })
            .ToListAsync(ct);
        // A product whose recipe reaches several serial items keeps only the first row of its
        // group. No ordering is applied, so which item is kept is not fixed. The id is stored as a
        // string and parsed back later.
        var serialByRecipe = serialRows.GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.First().InventoryItemId.ToString());

        // The projection checks a product's own InventoryItemId against these keys. An id with no
        // matching tenant item is treated as if the product had none.
        var trackingByItem = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId)
            .Select(i => new { i.Id, i.TrackingMode })
            .ToDictionaryAsync(i => i.Id, i => i.TrackingMode, ct);

        // Any recipe row counts, whatever its item's tracking mode.
        var withRecipe = (await _db.ProductRecipes.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId)
            .Select(r => r.ProductId)
            .Distinct()
            .ToListAsync(ct))
            .ToHashSet();

        // Image version per product.
        var imageVersions = await _db.ProductImages.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId)
            .Select(i => new { i.ProductId, i.Version })
            .ToDictionaryAsync(i => i.ProductId, i => i.Version, ct);

        // Products that have at least one active modifier.
        var withModifiers = (await _db.ProductModifierGroups.AsNoTracking()
            .Where(g => g.TenantId == _tenant.TenantId)
            .Join(_db.ProductModifiers.AsNoTracking().Where(m => m.TenantId == _tenant.TenantId && m.IsActive),
                  g => g.Id, m => m.ModifierGroupId, (g, m) => g.ProductId)
            .Distinct()
            .ToListAsync(ct))
            .ToHashSet();

        // The count logged covers all active products, not only the tracked ones.
        _logger.LogInformation("POS product index: {Count} active products for tenant {TenantId}",
            products.Count, _tenant.TenantId);

        return products.Select(p =>
        {
            // The product's own inventory item wins when its tracking mode is known,
            // else a serial item reached through the recipe.
            Guid? itemKey = p.InventoryItemId is { } pk && trackingByItem.ContainsKey(pk) ? pk : null;
            // Suppose a product has no usable own item, but its recipe reaches serial item X. Then
            // tracking is "Serial". Suppose instead its own item has some other mode. Then that
            // mode wins and the recipe is ignored.
            string? tracking = itemKey is null
                ? (serialByRecipe.ContainsKey(p.Id) ? "Serial" : null)
                : trackingByItem[itemKey.Value];
            bool isSimple = tracking == "Serial";
            // When the product's own item decides, simpleItemId is that item. Otherwise it is the
            // recipe's serial item X. Non-serial products get null.
            Guid? simpleItemId = isSimple
                ? (itemKey ?? Guid.Parse(serialByRecipe[p.Id]))
                : null;
            // Arguments are positional and must follow ProductDto's constructor order. The literal
            // nulls fill slots this handler leaves unset.
            return new ProductDto(p.Id, p.NameAr, p.NameEn, p.ProductType, p.Price, p.Currency, p.CategoryId, p.Barcode, p.EtaItemCode, p.IsActive,
                itemKey, tracking, isSimple, simpleItemId,
                withRecipe.Contains(p.Id), p.IsReturnable, imageVersions.ContainsKey(p.Id), imageVersions.TryGetValue(p.Id, out var ver) ? (int?)ver : null,
                null, p.TileColor, null, null,
                p.SoldBy, p.UnitCode, p.QuantityDecimals, p.InventoryUnitFactor, p.ScaleCode, p.TimedBlockMinutes, p.TimedMinimumMinutes, p.TimedGraceMinutes,
                withModifiers.Contains(p.Id), p.StationEntityTypeId, null);
        }).ToList();
    }
}
