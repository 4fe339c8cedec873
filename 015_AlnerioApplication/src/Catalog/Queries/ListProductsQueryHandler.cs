/*
 * Returns one page of the current tenant's products plus the total match count, filtered by
 * optional category and a search text matched against both names and the barcode. Once the page is
 * loaded, four further queries scoped to the page's product ids fetch serial-tracked recipe items,
 * which products have any recipe, directly linked inventory items and stored image versions. These
 * lookups are merged per product into ProductDto records.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Queries;

public class ListProductsQueryHandler : IRequestHandler<ListProductsQuery, PagedResult<ProductDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListProductsQueryHandler> _logger;

    public ListProductsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListProductsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<ProductDto>> Handle(ListProductsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing products, page {Page}, search {Search}", request.Page, request.Search);

        // The tenant filter comes first, so both the count and the page see only the current
        // tenant's rows; AsNoTracking fits because nothing here is saved.
        var query = _db.Products.AsNoTracking().Where(p => p.TenantId == _tenant.TenantId);

        if (request.CategoryId.HasValue)
            query = query.Where(p => p.CategoryId == request.CategoryId.Value);

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // The trimmed search is wrapped in wildcards on both sides, so "cola" becomes "%cola%"
            // and matches anywhere in either name or the barcode.
            var pattern = $"%{request.Search.Trim()}%";
            query = query.Where(p =>
                EF.Functions.Like(p.NameAr, pattern) ||
                EF.Functions.Like(p.NameEn, pattern) ||
                (p.Barcode != null && EF.Functions.Like(p.Barcode, pattern)));
        }

        // Counted before Skip/Take so the total covers every match, not just this page.
        var totalCount = await query.CountAsync(ct);

        // Page size is capped at 500: Page 3 with PageSize 1000 gives pageSize 500, skipping 1000
        // rows and taking 500, and the capped size is what the result reports.
        var pageSize = Math.Min(request.PageSize, 500);
        var products = await query
            .OrderBy(p => p.NameAr)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var loadedProductIds = products.Select(p => p.Id).ToList();

        var serialProductMap = new Dictionary<Guid, Guid>();
        // Each guard skips the lookup when the page is empty. This join maps each product to an
        // inventory item with TrackingMode "Serial" reached through its recipe lines; if several
        // match, GroupBy keeps whichever row came back first, since the query has no ordering.
        if (loadedProductIds.Count > 0)
        {
            var productsWithRecipe = await _db.ProductRecipes
                .AsNoTracking()
                .Where(r => loadedProductIds.Contains(r.ProductId))
                .Join(_db.InventoryItems.AsNoTracking()
                        .Where(i => i.TenantId == _tenant.TenantId && i.TrackingMode == "Serial"),
                      r => r.InventoryItemId,
                      i => i.Id,
                      (r, i) => new { r.ProductId, i.Id })
                .ToListAsync(ct);
            serialProductMap = productsWithRecipe.GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.First().Id);
        }

        var productsWithRecipe2 = new HashSet<Guid>();
        if (loadedProductIds.Count > 0)
        {
            // Records only whether a product has any recipe line, whatever the tracking mode of
            // the ingredients.
            var recipeInventoryItemIds = await _db.ProductRecipes
                .AsNoTracking()
                .Where(r => loadedProductIds.Contains(r.ProductId))
                .Select(r => r.ProductId)
                .Distinct()
                .ToListAsync(ct);
            productsWithRecipe2 = recipeInventoryItemIds.ToHashSet();
        }

        var directLinkMap = new Dictionary<Guid, (Guid ItemId, string Mode)>();
        if (loadedProductIds.Count > 0)
        {
            // The nullable cast on i.Id lets the join key match the nullable p.InventoryItemId.
            var directLinkedProducts = await _db.Products
                .AsNoTracking()
                .Where(p => p.TenantId == _tenant.TenantId
                            && loadedProductIds.Contains(p.Id)
                            && p.InventoryItemId != null)
                .Join(_db.InventoryItems.AsNoTracking().Where(i => i.TenantId == _tenant.TenantId),
                      p => p.InventoryItemId,
                      i => (Guid?)i.Id,
                      (p, i) => new { ProductId = p.Id, ItemId = i.Id, i.TrackingMode })
                .ToListAsync(ct);
            directLinkMap = directLinkedProducts.ToDictionary(x => x.ProductId, x => (x.ItemId, x.TrackingMode));
        }

        // DB-stored image version per product.
        // loadedProductIds is already the page slice — an unbounded Contains() over an arbitrarily
        // large filtered product set would generate an unbounded IN-list.
        var imageVersions = new Dictionary<Guid, int>();
        if (loadedProductIds.Count > 0)
        {
            // ToDictionaryAsync throws if one product has more than one image row.
            imageVersions = await _db.ProductImages
                .AsNoTracking()
                .Where(i => loadedProductIds.Contains(i.ProductId))
                .Select(i => new { i.ProductId, i.Version })
                .ToDictionaryAsync(x => x.ProductId, x => x.Version, ct);
        }

        var items = products.Select(p =>
        {
            var hasDirect = directLinkMap.TryGetValue(p.Id, out var dl);
            var hasSerial = serialProductMap.TryGetValue(p.Id, out var serItemId);

            // A direct link wins over a recipe-derived serial item: a product linked directly to a
            // "Batch" item that also has a serial recipe item gets the direct item, mode "Batch",
            // isSerial false and no recipe item id, while a product with only a serial recipe item
            // gets mode "Serial", isSerial true and that item as its recipe item id.
            Guid? inventoryItemId = hasDirect ? dl.ItemId : hasSerial ? serItemId : null;
            var trackingMode = hasDirect ? dl.Mode : hasSerial ? "Serial" : null;
            var isSerial = (hasDirect && dl.Mode == "Serial") ||
                           (!hasDirect && hasSerial);
            Guid? recipeInventoryItemId = isSerial ? inventoryItemId : null;

            // The directly linked item slot takes only the direct link, never the recipe-derived
            // item, and the image flag is true whenever a version row exists.
            return new ProductDto(
                p.Id, p.NameAr, p.NameEn, p.ProductType, p.Price, p.Currency, p.CategoryId,
                p.Barcode, p.EtaItemCode, p.IsActive, hasDirect ? dl.ItemId : (Guid?)null, trackingMode,
                isSerial, recipeInventoryItemId, productsWithRecipe2.Contains(p.Id),
                p.IsReturnable, imageVersions.ContainsKey(p.Id),
                imageVersions.TryGetValue(p.Id, out var ver) ? ver : (int?)null,
                null, p.TileColor,
                default, null,
                p.SoldBy, p.UnitCode, p.QuantityDecimals,
                p.InventoryUnitFactor, p.ScaleCode,
                p.TimedBlockMinutes, p.TimedMinimumMinutes, p.TimedGraceMinutes,
                false, p.StationEntityTypeId, null);
        })
        .ToList();

        return new PagedResult<ProductDto>(items, totalCount, request.Page, pageSize);
    }
}
