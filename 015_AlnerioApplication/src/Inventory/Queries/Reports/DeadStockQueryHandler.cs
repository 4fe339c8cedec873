/*
 * Builds a tenant-scoped dead stock report in stages that each narrow the item id list for the
 * next. Positive stock rows, optionally filtered by branch and store, are summed per item. The
 * latest "SaleDeduction" movement per item is then looked up under the same filters. Items with no
 * such sale, or a last sale before the cutoff, are kept and then limited to active items. Those
 * are enriched with category, unit and store names and sorted by value, and the report comes back
 * empty as soon as a stage leaves nothing.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Handles <see cref="DeadStockQuery"/> to produce a dead stock report.
/// Dead stock = items with CurrentStock &gt; 0 that had no "SaleDeduction" movement
/// within the configured DaysThreshold, or no such movements at all.
/// </summary>
public class DeadStockQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<DeadStockQueryHandler> logger)
    : IRequestHandler<DeadStockQuery, DeadStockReportDto>
{
    public async Task<DeadStockReportDto> Handle(DeadStockQuery request, CancellationToken ct)
    {
        // Out-of-range requests are pulled into 7..365, so 3 becomes 7 and 500 becomes 365, and
        // the clamped value is what the report echoes back.
        var daysThreshold = Math.Clamp(request.DaysThreshold, 7, 365);
        // Dead means last sale strictly earlier than this instant, so a sale exactly at the cutoff
        // keeps an item alive.
        var cutoffDate = DateTime.UtcNow.AddDays(-daysThreshold);

        logger.LogInformation(
            "Generating dead stock report. DaysThreshold={DaysThreshold}, BranchId={BranchId}",
            daysThreshold, request.BranchId);

        // Step 1: Get items with positive stock matching the branch/store filter.
        var stockQuery = db.BranchStocks
            .AsNoTracking()
            .Where(bs => bs.TenantId == tenant.TenantId && bs.CurrentStock > 0);

        if (request.BranchId.HasValue)
            stockQuery = stockQuery.Where(bs => bs.BranchId == request.BranchId.Value);
        if (request.StoreId.HasValue)
            stockQuery = stockQuery.Where(bs => bs.StoreId == request.StoreId.Value);

        // StoreId is kept in the projection so store names can be resolved per item later, even
        // though the totals merge stores. For example, one item with 5 units at cost 2 in one
        // store and 3 units at cost 4 in another sums to TotalStock 8 and TotalCostValue 22.
        var stockItems = await stockQuery
            .Select(bs => new { bs.InventoryItemId, bs.StoreId, bs.CurrentStock, bs.CostPrice })
            .ToListAsync(ct);

        // Step 2: Aggregate stock across stores per item (for items in multiple stores).
        var aggregatedStock = stockItems
            .GroupBy(x => x.InventoryItemId)
            .Select(g => new StockAggregation
            {
                InventoryItemId = g.Key,
                TotalStock = g.Sum(x => x.CurrentStock),
                TotalCostValue = g.Sum(x => x.CurrentStock * x.CostPrice)
            })
            .ToList();

        // Returning here skips the movement query when no stock exists, while still reporting the
        // effective threshold.
        if (aggregatedStock.Count == 0)
            return new DeadStockReportDto([], 0, 0m, daysThreshold);

        // Step 3: Get the last sale date per inventory item.
        var itemIds = aggregatedStock.Select(s => s.InventoryItemId).ToList();

        // Movements get the same branch and store filters as stock, so only sales within the
        // filtered scope count toward keeping an item alive.
        var movementQuery = db.StockMovements
            .AsNoTracking()
            .Where(sm => sm.TenantId == tenant.TenantId
                      && sm.Type == "SaleDeduction"
                      && itemIds.Contains(sm.InventoryItemId));

        if (request.BranchId.HasValue)
            movementQuery = movementQuery.Where(sm => sm.BranchId == request.BranchId.Value);
        if (request.StoreId.HasValue)
            movementQuery = movementQuery.Where(sm => sm.StoreId == request.StoreId.Value);

        // Items never sold under these filters are absent from the map rather than mapped to a
        // null date.
        var lastSaleMap = await movementQuery
            .GroupBy(sm => sm.InventoryItemId)
            .Select(g => new
            {
                InventoryItemId = g.Key,
                LastSale = g.Max(sm => sm.CreatedAt)
            })
            .ToDictionaryAsync(x => x.InventoryItemId, x => x.LastSale, ct);

        // Step 4: Filter to dead stock — items not sold within threshold.
        var deadStockItems = aggregatedStock
            .Where(sa =>
            {
                // A missing entry counts as dead whatever the threshold is.
                var hasLastSale = lastSaleMap.TryGetValue(sa.InventoryItemId, out var lastSale);
                return !hasLastSale || lastSale < cutoffDate;
            })
            .ToList();

        if (deadStockItems.Count == 0)
            return new DeadStockReportDto([], 0, 0m, daysThreshold);

        // Step 5: Get inventory item details for the dead stock items.
        var deadItemIds = deadStockItems.Select(s => s.InventoryItemId).ToList();

        // Only active items of the current tenant are loaded. The full entity is kept because
        // names, SKU, category and base unit are read from it later.
        var itemMap = await db.InventoryItems
            .AsNoTracking()
            .Where(i => i.TenantId == tenant.TenantId && i.IsActive && deadItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Filter again to exclude items that no longer exist or are inactive.
        deadStockItems = deadStockItems
            .Where(s => itemMap.ContainsKey(s.InventoryItemId))
            .ToList();

        if (deadStockItems.Count == 0)
            return new DeadStockReportDto([], 0, 0m, daysThreshold);

        // Step 6: Resolve category names and unit names for enrichment.
        var categoryIds = itemMap.Values
            .Where(i => i.CategoryId.HasValue)
            .Select(i => i.CategoryId!.Value)
            .Distinct()
            .ToList();

        // The category query runs only when at least one surviving item has a category, and
        // categories are matched by id alone.
        Dictionary<Guid, (string? NameAr, string? NameEn)> categoryMap;
        if (categoryIds.Count > 0)
        {
            categoryMap = await db.Categories
                .AsNoTracking()
                .Where(c => categoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => (c.NameAr, c.NameEn), ct);
        }
        else
        {
            categoryMap = new Dictionary<Guid, (string?, string?)>();
        }

        // BaseUomId is read without a null check, so every surviving item contributes one unit id.
        var uomIds = itemMap.Values
            .Select(i => i.BaseUomId)
            .Distinct()
            .ToList();

        var uomMap = await db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        // Per-stock store identity (for cross-store networks).
        var rowStores = await ReportRowStores.ForAsync(
            db,
            stockItems.Select(r => (r.InventoryItemId, r.StoreId)),
            ct);

        // Step 7: Build the DTO list.
        var now = DateTime.UtcNow;

        var items = deadStockItems
            .Select(sa =>
            {
                var item = itemMap[sa.InventoryItemId];
                // Cost value is rounded to four places with midpoints away from zero, so 1.23455
                // becomes 1.2346.
                var stockValue = Math.Round(sa.TotalCostValue, 4, MidpointRounding.AwayFromZero);

                string? categoryNameAr = null;
                string? categoryNameEn = null;
                if (item.CategoryId.HasValue &&
                    categoryMap.TryGetValue(item.CategoryId.Value, out var cat))
                {
                    categoryNameAr = cat.NameAr;
                    categoryNameEn = cat.NameEn;
                }

                // An unmatched unit leaves uomName null, which is emitted as an empty string.
                uomMap.TryGetValue(item.BaseUomId, out var uomName);

                var hasLastSale = lastSaleMap.TryGetValue(sa.InventoryItemId, out var lastSale);
                DateTime? lastSaleDateNullable = hasLastSale ? lastSale : null;

                // Elapsed days are truncated toward zero, so 10.9 days gives 10. Items never sold
                // get 9999 instead of a count.
                var daysSinceLastSale = lastSaleDateNullable.HasValue
                    ? (int)(now - lastSaleDateNullable.Value).TotalDays
                    : 9999;

                // Store identity comes from all stock rows gathered in the first stage, matched
                // here by item id.
                var row = ReportRowStores.Of(rowStores, sa.InventoryItemId);

                return new DeadStockItemDto(
                    ItemId: item.Id,
                    NameAr: item.NameAr,
                    NameEn: item.NameEn,
                    SKU: item.SKU ?? string.Empty,
                    CategoryNameAr: categoryNameAr,
                    CategoryNameEn: categoryNameEn,
                    CurrentStock: sa.TotalStock,
                    UomName: uomName ?? string.Empty,
                    StockValue: stockValue,
                    LastSaleDate: lastSaleDateNullable,
                    DaysSinceLastSale: daysSinceLastSale,
                    StoreId: row.StoreId,
                    StoreName: row.StoreName,
                    StoreNames: row.StoreNames);
            })
            .OrderByDescending(i => i.StockValue)
            .ToList();

        var totalItems = items.Count;
        // Totals use the rounded per-item values after inactive items are removed, so they match
        // the listed rows.
        var totalValue = items.Sum(i => i.StockValue);

        return new DeadStockReportDto(items, totalItems, totalValue, daysThreshold);
    }

    /// <summary>Internal aggregation record used during report generation.</summary>
    private class StockAggregation
    {
        public Guid InventoryItemId { get; init; }
        public decimal TotalStock { get; init; }
        /// <summary>
        /// This is the sum over store rows of quantity times that row's cost price, not TotalStock
        /// times a single price.
        /// </summary>
        public decimal TotalCostValue { get; init; }
    }
}
