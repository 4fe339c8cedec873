/*
 * Returns one page of per-store stock rows for the current tenant. Rows can be filtered by branch,
 * store, item, low-stock flag and a text search. The filtered query starts from StockRows.Base, is
 * counted, and is then fetched as a sorted page. For that page only, it loads the items' base
 * units of measure and the on-shelf lots of lot-costed items with positive stock. Each row is then
 * mapped to a StockLevelDto with its status and unit cost.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

public class GetStockLevelsQueryHandler : IRequestHandler<GetStockLevelsQuery, PagedResult<StockLevelDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetStockLevelsQueryHandler> _logger;

    public GetStockLevelsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetStockLevelsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<StockLevelDto>> Handle(GetStockLevelsQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Getting stock levels, page {Page}, branchId {BranchId}, lowStockOnly {LowStockOnly}",
            request.Page, request.BranchId, request.LowStockOnly);

        // Caps the page size at 500, so a request for 1000 gets 500 rows, and the result reports
        // the capped size.
        var pageSize = Math.Min(request.PageSize, 500);
        var query = StockRows.Base(_db, _tenant.TenantId, request.BranchId, request.StoreId,
            request.ActiveStoresOnly);

        if (request.InventoryItemId.HasValue)
            query = query.Where(x => x.Stock.InventoryItemId == request.InventoryItemId.Value);

        // LowStockOnly is nullable, so only an explicit true filters; stock exactly at the reorder
        // point counts as low.
        if (request.LowStockOnly == true)
            query = query.Where(x => x.Stock.CurrentStock <= x.Stock.ReorderPoint);

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // Wraps the trimmed term in wildcards for a contains match: " ab " becomes "%ab%". A
            // null SKU is never matched.
            var pattern = $"%{request.Search.Trim()}%";
            query = query.Where(x =>
                EF.Functions.Like(x.Item.NameAr, pattern) ||
                EF.Functions.Like(x.Item.NameEn, pattern) ||
                (x.Item.SKU != null && EF.Functions.Like(x.Item.SKU, pattern)));
        }

        // The count runs before paging, so the total covers every matching row and not only this
        // page.
        var totalCount = await query.CountAsync(ct);

        // The ids follow each name in the sort so that rows with equal names keep a fixed order
        // across pages. Pages are 1-based: page 3 with a size of 50 skips 100 rows.
        var pageRows = await query
            .OrderBy(x => x.Item.NameAr)
            .ThenBy(x => x.Item.Id)
            .ThenBy(x => x.Store.Name)
            .ThenBy(x => x.Store.Id)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // UoM lookups for this page's items.
        var baseUomIds = pageRows.Select(x => x.Item.BaseUomId).Distinct().ToList();
        // Any item whose unit is not found gets null from TryGetValue below, and its unit names
        // become empty strings.
        var uomMap = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => baseUomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);

        // Per-store unit cost for lot-costed items in stock. Batch-computed for this page only.
        var lotCostedItemIds = pageRows
            .Where(x => LotCostedStockValue.IsLotCosted(x.Item.CostingMethod) && x.Stock.CurrentStock > 0)
            .Select(x => x.Item.Id)
            .ToHashSet();
        // The lookup is limited to this page's stores, and items with zero or negative stock are
        // left out of it.
        var lotsByRow = await LotCostedStockValue.LotsOnShelfAsync(
            _db, _tenant.TenantId, lotCostedItemIds, null, null,
            pageRows.Select(x => x.Stock.StoreId).Distinct().ToList(), ct);

        var items = pageRows.Select(x =>
        {
            var item = x.Item;
            var stock = x.Stock;
            uomMap.TryGetValue(item.BaseUomId, out var uom);
            var status = StockStatus.Of(stock.CurrentStock, stock.ReorderPoint);

            // The final argument is true when the store's id equals its branch id.
            return new StockLevelDto(
                item.Id,
                item.NameAr,
                item.NameEn,
                item.SKU ?? string.Empty,
                stock.CurrentStock,
                uom?.Name ?? string.Empty,
                uom?.NameAr ?? string.Empty,
                stock.ReorderPoint,
                stock.MinStockLevel,
                status,
                LotCostedStockValue.RowUnitCost(lotCostedItemIds.Contains(item.Id), lotsByRow,
                    item.Id, stock.StoreId, stock.CurrentStock, stock.CostPrice),
                item.CostingMethod,
                stock.BranchId,
                x.Store.Id,
                x.Store.Name,
                x.Store.IsActive,
                stock.MaxStockLevel,
                x.Branch.Name,
                x.Store.Id == x.Store.BranchId);
        }).ToList();

        // The requested page number is returned as given, with the capped page size.
        return new PagedResult<StockLevelDto>(items, totalCount, request.Page, pageSize);
    }
}
