/*
 * Builds a tenant-scoped stock valuation report from branch stock rows that hold positive stock.
 * Each row is valued from its open lots when the item uses FIFO or FEFO costing, otherwise from
 * the row's cost price. Rows are then summed per item. Branch and store filters narrow the rows,
 * while the category and active-item filters apply only after valuation. The surviving items are
 * enriched with category and unit names and returned as value-sorted lines, with grand totals, a
 * weighted average cost and a per-category breakdown, all in a fixed "EGP" currency.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Application.Inventory.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class StockValuationQueryHandler : IRequestHandler<StockValuationQuery, StockValuationReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<StockValuationQueryHandler> _logger;

    public StockValuationQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<StockValuationQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<StockValuationReportDto> Handle(StockValuationQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Generating stock valuation report. BranchId={BranchId}, StoreId={StoreId}, CategoryId={CategoryId}",
            request.BranchId, request.StoreId, request.CategoryId);

        // 1. Query BranchStock records with CurrentStock > 0, apply optional filters
        var query = _db.BranchStocks
            .AsNoTracking()
            .Where(bs => bs.TenantId == _tenant.TenantId && bs.CurrentStock > 0);

        // The optional branch and store filters narrow the stock rows here, and the same filter
        // values are passed to the lot lookup below, so lot values cover the same shelves.
        if (request.BranchId.HasValue)
            query = query.Where(bs => bs.BranchId == request.BranchId.Value);

        if (request.StoreId.HasValue)
            query = query.Where(bs => bs.StoreId == request.StoreId.Value);

        var branchStocks = await query
            .Select(bs => new { bs.InventoryItemId, bs.StoreId, bs.CurrentStock, bs.CostPrice })
            .ToListAsync(ct);

        // Rows of FIFO/FEFO-costed items are valued off their open lots in that store;
        // all other rows fall back to the average cost.
        var stockedItemIds = branchStocks.Select(r => r.InventoryItemId).Distinct().ToList();
        // Only items that actually have stocked rows are checked, and the resulting set decides,
        // row by row, whether lot-based valuation applies.
        var batchCostedItemIds = (await _db.InventoryItems.AsNoTracking()
                .Where(i => i.TenantId == _tenant.TenantId &&
                            stockedItemIds.Contains(i.Id) &&
                            (i.CostingMethod == "FIFO" || i.CostingMethod == "FEFO"))
                .Select(i => i.Id)
                .ToListAsync(ct))
            .ToHashSet();
        // Lots for all batch-costed items are loaded once, up front, and then passed to every
        // RowValue call instead of being fetched per row.
        var lotsByStockRow = await LotCostedStockValue.LotsOnShelfAsync(
            _db, _tenant.TenantId, batchCostedItemIds, request.BranchId, request.StoreId,
            ct: ct);

        // Closes over the batch-costed set and the loaded lots; callers pass the row's CostPrice
        // as the average-cost fallback.
        decimal RowValue(Guid itemId, Guid storeId, decimal currentStock, decimal averageCost) =>
            LotCostedStockValue.RowValue(
                batchCostedItemIds.Contains(itemId), lotsByStockRow,
                itemId, storeId, currentStock, averageCost);

        // 2. Aggregate per inventory item — sum CurrentStock and StockValue across branches/stores
        var itemAggregations = branchStocks
            .GroupBy(bs => bs.InventoryItemId)
            .Select(g => new StockAggregation
            {
                InventoryItemId = g.Key,
                TotalStock = g.Sum(bs => bs.CurrentStock),
                TotalCostValue = g.Sum(bs => RowValue(bs.InventoryItemId, bs.StoreId, bs.CurrentStock, bs.CostPrice))
            })
            .ToList();

        // Reached when no row has positive stock under the branch and store filters; the report
        // comes back empty with zero totals.
        if (itemAggregations.Count == 0)
        {
            return new StockValuationReportDto(
                new List<StockValuationItemDto>(),
                0m, 0, 0m,
                new List<StockValuationCategoryDto>(),
                "EGP");
        }

        // 3. Query InventoryItems for item details (NameAr, NameEn, SKU, CostingMethod, CategoryId)
        var itemIds = itemAggregations.Select(s => s.InventoryItemId).ToList();

        // Inactive items, and items outside the requested category, are excluded here, so their
        // already computed aggregations are discarded by the filter that follows.
        var itemsQuery = _db.InventoryItems
            .AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId && itemIds.Contains(i.Id) && i.IsActive);

        if (request.CategoryId.HasValue)
            itemsQuery = itemsQuery.Where(i => i.CategoryId == request.CategoryId.Value);

        var itemMap = await itemsQuery
            .ToDictionaryAsync(i => i.Id, ct);

        // Filter aggregations to only items that match the query (e.g., category filter)
        itemAggregations = itemAggregations.Where(s => itemMap.ContainsKey(s.InventoryItemId)).ToList();

        // A second empty result, for when every stocked item is inactive or outside the category.
        if (itemAggregations.Count == 0)
        {
            return new StockValuationReportDto(
                new List<StockValuationItemDto>(),
                0m, 0, 0m,
                new List<StockValuationCategoryDto>(),
                "EGP");
        }

        // 4. Query Categories and UOMs for name lookups
        var categoryIds = itemMap.Values
            .Where(i => i.CategoryId.HasValue)
            .Select(i => i.CategoryId!.Value)
            .Distinct()
            .ToList();

        // Skips the database round trip when none of the items has a category.
        var categoryMap = categoryIds.Count > 0
            ? await _db.Categories.AsNoTracking()
                .Where(c => categoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => (NameAr: c.NameAr, NameEn: c.NameEn), ct)
            : new Dictionary<Guid, (string NameAr, string NameEn)>();

        var uomIds = itemMap.Values.Select(i => i.BaseUomId).Distinct().ToList();
        var uomMap = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        // 5. Map to StockValuationItemDto
        var items = itemAggregations
            .Select(sa =>
            {
                // After the filter above, every remaining aggregation has a key in itemMap, so
                // this indexer finds it.
                var item = itemMap[sa.InventoryItemId];

                // Average cost is total value divided by total units, for example rows of 10 units
                // worth 50 and 5 units worth 40 give 90 / 15 = 6.0000.
                var avgCost = sa.TotalStock != 0
                    ? Math.Round(sa.TotalCostValue / sa.TotalStock, 4, MidpointRounding.AwayFromZero)
                    : 0m;

                // Rounded to four places, with midpoints rounded away from zero, so 12.34565
                // becomes 12.3457.
                var stockValue = Math.Round(sa.TotalCostValue, 4, MidpointRounding.AwayFromZero);

                string? catNameAr = null;
                string? catNameEn = null;
                if (item.CategoryId.HasValue && categoryMap.TryGetValue(item.CategoryId.Value, out var catInfo))
                {
                    catNameAr = catInfo.NameAr;
                    catNameEn = catInfo.NameEn;
                }

                // A missing unit leaves uomName null, and it is reported as an empty string.
                uomMap.TryGetValue(item.BaseUomId, out var uomName);

                return new StockValuationItemDto(
                    item.Id,
                    item.NameAr,
                    item.NameEn,
                    item.SKU,
                    catNameAr,
                    catNameEn,
                    sa.TotalStock,
                    uomName ?? string.Empty,
                    avgCost,
                    stockValue,
                    item.CostingMethod
                );
            })
            .OrderByDescending(i => i.StockValue)
            .ToList();

        // The totals are built from the already rounded per-item values, so they can differ
        // slightly from summing the raw row values.
        var totalValue = items.Sum(i => i.StockValue);
        var totalItems = items.Count;
        var totalStock = items.Sum(i => i.CurrentStock);
        // Weighted over units, not items: items worth 90 for 15 units and 30 for 10 units give 120
        // / 25 = 4.8, not the mean of 6 and 3.
        var weightedAvgCost = totalStock != 0
            ? Math.Round(totalValue / totalStock, 4, MidpointRounding.AwayFromZero)
            : 0m;

        // 6. Build CategoryBreakdown
        var categoryBreakdown = items
            .GroupBy(i => (CategoryNameAr: i.CategoryNameAr ?? string.Empty, CategoryNameEn: i.CategoryNameEn ?? string.Empty))
            .Select(g => new StockValuationCategoryDto(
                g.Key.CategoryNameAr,
                g.Key.CategoryNameEn,
                g.Sum(i => i.StockValue),
                g.Count()))
            .OrderByDescending(c => c.TotalValue)
            .ToList();

        // The breakdown groups items by the pair of category names. Uncategorized items, and items
        // whose category was not found, share one group with empty names, and two categories with
        // identical names merge into one group.
        return new StockValuationReportDto(
            items,
            totalValue,
            totalItems,
            weightedAvgCost,
            categoryBreakdown,
            "EGP");
    }

    /// <summary>
    /// Internal class to hold aggregated stock data per inventory item.
    /// </summary>
    private class StockAggregation
    {
        public Guid InventoryItemId { get; init; }
        public decimal TotalStock { get; init; }
        /// <summary>
        /// This is the unrounded sum of the item's row values; rounding happens only when the item
        /// line is built.
        /// </summary>
        public decimal TotalCostValue { get; init; }
    }
}
