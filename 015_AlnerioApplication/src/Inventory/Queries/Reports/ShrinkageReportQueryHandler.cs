/*
 * Builds a per-item shrinkage report for the current tenant: stock lost to waste movements and
 * negative adjustments over a clamped day window, with quantity, cost, a loss percentage, the most
 * frequent waste reason and store details. One filtered movement query is built first and reused
 * by every later movement query, so they all share the tenant, date, branch and store filters.
 * Loss movements are grouped per item in memory. Branch stock, window movements, item records and
 * store rows are then fetched only for the affected items and merged into rows and a summary.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class ShrinkageReportQueryHandler
    : IRequestHandler<ShrinkageReportQuery, ShrinkageReportDto>
{
    /// <summary>
    /// Its TenantId scopes the movement query to one tenant.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ShrinkageReportQueryHandler> _logger;

    public ShrinkageReportQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ShrinkageReportQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<ShrinkageReportDto> Handle(
        ShrinkageReportQuery request,
        CancellationToken ct)
    {
        // Keeps the window between 7 and 365 days: a request for 3 becomes 7, and one for 1000
        // becomes 365.
        var days = Math.Clamp(request.Days, 7, 365);
        var cutoffDate = DateTime.UtcNow.AddDays(-days);

        _logger.LogInformation(
            "Generating shrinkage report. Days={Days}, BranchId={BranchId}",
            days, request.BranchId);

        // Base query for every later movement read; despite its name it is not yet limited to
        // waste, because the type filters are added per use.
        var wasteMovementsQuery = _db.StockMovements
            .AsNoTracking()
            .Where(m => m.TenantId == _tenant.TenantId
                     && m.CreatedAt >= cutoffDate);

        if (request.BranchId.HasValue)
            wasteMovementsQuery = wasteMovementsQuery
                .Where(m => m.BranchId == request.BranchId.Value);

        if (request.StoreId.HasValue)
            wasteMovementsQuery = wasteMovementsQuery
                .Where(m => m.StoreId == request.StoreId.Value);

        // Materialises the waste rows so they can be grouped here and reused for the store lookup.
        var wasteMovements = await wasteMovementsQuery
            .Where(m => m.Type == "Waste")
            .Select(m => new
            {
                m.InventoryItemId,
                m.StoreId,
                m.QuantityInBaseUnit,
                m.CostPerUnit
            })
            .ToListAsync(ct);

        // Only negative adjustments count as loss; positive corrections are left out.
        var adjustMovements = await wasteMovementsQuery
            .Where(m => m.Type == "Adjust" && m.QuantityInBaseUnit < 0)
            .Select(m => new
            {
                m.InventoryItemId,
                m.StoreId,
                m.QuantityInBaseUnit,
                m.CostPerUnit
            })
            .ToListAsync(ct);

        // Negates each quantity, so outgoing negative movements become positive totals: waste of
        // -2 and -3 at cost 1.5 gives TotalQty 5 and TotalCost 7.5.
        var wasteAgg = wasteMovements
            .GroupBy(m => m.InventoryItemId)
            .Select(g => new MovementAgg
            {
                InventoryItemId = g.Key,
                TotalQty = g.Sum(m => -m.QuantityInBaseUnit),
                TotalCost = g.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit)
            })
            .ToList();

        var adjustAgg = adjustMovements
            .GroupBy(m => m.InventoryItemId)
            .Select(g => new MovementAgg
            {
                InventoryItemId = g.Key,
                TotalQty = g.Sum(m => -m.QuantityInBaseUnit),
                TotalCost = g.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit)
            })
            .ToList();

        // The set removes duplicates, so an item with both waste and adjustments is reported once.
        var affectedItemIds = wasteAgg
            .Select(w => w.InventoryItemId)
            .Concat(adjustAgg.Select(a => a.InventoryItemId))
            .ToHashSet();

        // Without any loss movement the report returns zeroed totals and runs none of the later
        // queries.
        if (affectedItemIds.Count == 0)
        {
            return new ShrinkageReportDto(
                Items: new List<ShrinkageItemDto>(),
                Summary: new ShrinkageSummaryDto(
                    TotalWasteQuantity: 0m,
                    TotalAdjustmentLoss: 0m,
                    TotalShrinkage: 0m,
                    OverallShrinkagePercent: 0m,
                    TotalShrinkageCost: 0m,
                    AffectedItems: 0),
                Days: days,
                Currency: "EGP");
        }

        var wasteMap = wasteAgg.ToDictionary(w => w.InventoryItemId);
        var adjustMap = adjustAgg.ToDictionary(a => a.InventoryItemId);

        // For each item the most frequent non-null waste reason wins; on a tie the first group in
        // the list order is kept. Items with only adjustments or no reason code get no entry.
        var wasteReasons = await wasteMovementsQuery
            .Where(m => m.Type == "Waste"
                     && m.ReasonCode != null
                     && affectedItemIds.Contains(m.InventoryItemId))
            .GroupBy(m => new { m.InventoryItemId, m.ReasonCode })
            .Select(g => new
            {
                g.Key.InventoryItemId,
                g.Key.ReasonCode,
                Count = g.Count()
            })
            .ToListAsync(ct)
            .ContinueWith(t => t.Result
                .GroupBy(x => x.InventoryItemId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(x => x.Count).First().ReasonCode),
            ct);

        // Sums current stock over all branch-stock rows of an item that match the optional branch
        // and store filters.
        var availableRows = await _db.BranchStocks
            .AsNoTracking()
            .Where(bs => affectedItemIds.Contains(bs.InventoryItemId))
            .Where(bs => request.BranchId == null || bs.BranchId == request.BranchId.Value)
            .Where(bs => request.StoreId == null || bs.StoreId == request.StoreId.Value)
            .GroupBy(bs => bs.InventoryItemId)
            .Select(g => new
            {
                ItemId = g.Key,
                Stock = g.Sum(bs => bs.CurrentStock)
            })
            .ToDictionaryAsync(x => x.ItemId, x => x.Stock, ct);

        // Reads every movement type in the window for the affected items, not just losses.
        var itemStocks = await wasteMovementsQuery
            .Where(m => affectedItemIds.Contains(m.InventoryItemId))
            .Select(m => new
            {
                m.InventoryItemId,
                m.QuantityInBaseUnit
            })
            .ToListAsync(ct);

        // Net movement per item within the window, incoming and outgoing together.
        var stockByItem = itemStocks
            .GroupBy(m => m.InventoryItemId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.QuantityInBaseUnit));

        // Only positive quantities count, so incoming stock of 10 and 30 with an outgoing 5 gives
        // 40.
        var netIncomingByItem = itemStocks
            .GroupBy(m => m.InventoryItemId)
            .ToDictionary(g => g.Key,
                g => g.Where(m => m.QuantityInBaseUnit > 0)
                       .Sum(m => m.QuantityInBaseUnit));

        var items = await _db.InventoryItems
            .AsNoTracking()
            .Where(i => affectedItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Store details are resolved from the item and store pairs of the loss movements only.
        var storeMap = await ReportRowStores.ForAsync(_db,
            wasteMovements.Select(m => (m.InventoryItemId, m.StoreId))
                .Concat(adjustMovements.Select(m => (m.InventoryItemId, m.StoreId))),
            ct);

        var shrinkageItems = new List<ShrinkageItemDto>();

        var availableMap = new Dictionary<Guid, decimal>();

        foreach (var itemId in affectedItemIds)
        {
            // Items with no matching inventory record are dropped, so AffectedItems can be smaller
            // than the set.
            if (!items.TryGetValue(itemId, out var item))
                continue;

            var wasteQty = wasteMap.TryGetValue(itemId, out var w)
                ? w.TotalQty : 0m;
            // MovementAgg is a class, so a failed lookup leaves w null and the cost falls back to
            // zero.
            var wasteCost = w?.TotalCost ?? 0m;

            var adjustQty = adjustMap.TryGetValue(itemId, out var a)
                ? a.TotalQty : 0m;
            var adjustCost = a?.TotalCost ?? 0m;

            var totalQty = wasteQty + adjustQty;
            var totalCost = wasteCost + adjustCost;

            var netIncoming = netIncomingByItem
                .GetValueOrDefault(itemId, 0m);
            var currentStock = stockByItem
                .GetValueOrDefault(itemId, 0m);
            var available = availableRows
                .GetValueOrDefault(itemId, 0m);

            // Clamped at zero: if available stock is below the window's net movement, the
            // adjustment-loss figure is 0 rather than negative.
            var adjustLoss = Math.Max(0m, available - currentStock);
            var baseInput = adjustLoss + netIncoming;

            // Loss as a share of adjustment loss plus incoming stock, such as 5 lost of 40 giving
            // 12.5; with no base the percent is 0 to avoid dividing by zero.
            var shrinkagePercent = baseInput > 0m
                ? Math.Round((totalQty / baseInput) * 100m, 2,
                    MidpointRounding.AwayFromZero)
                : 0m;

            // Stored per item so the summary percentage divides by the same bases the rows used.
            availableMap[itemId] = baseInput;

            // When no reason was found, topReason is left at its default.
            wasteReasons.TryGetValue(itemId, out var topReason);
            // ReportRowStores.Of supplies the store id, name and names for this item from the map
            // built above.
            var row = ReportRowStores.Of(storeMap, itemId);

            shrinkageItems.Add(new ShrinkageItemDto(
                itemId,
                item.NameAr,
                item.NameEn,
                item.SKU,
                adjustLoss,
                wasteQty,
                adjustQty,
                totalQty,
                shrinkagePercent,
                Math.Round(totalCost, 4, MidpointRounding.AwayFromZero),
                topReason,
                row.StoreId,
                row.StoreName,
                row.StoreNames));
        }

        // Highest rounded shrinkage cost comes first.
        shrinkageItems = shrinkageItems
            .OrderByDescending(i => i.ShrinkageCost)
            .ToList();

        // Summary totals are sums over the kept rows, so dropped items add nothing.
        var totalWasteValue = shrinkageItems.Sum(i => i.WasteQuantity);
        var totalAdjustLoss = shrinkageItems.Sum(i => i.AdjustmentLoss);
        var totalShrinkageValue = shrinkageItems.Sum(i => i.TotalShrinkage);
        var totalShrinkageCost = shrinkageItems.Sum(i => i.ShrinkageCost);

        var totalAvailable = shrinkageItems
            .Sum(i => availableMap.GetValueOrDefault(i.ItemId, 0m));

        // Overall percent divides the summed shrinkage by the summed per-item bases, not by
        // averaging the row percentages.
        var overallPercent = totalAvailable > 0m
            ? Math.Round(
                (totalShrinkageValue / totalAvailable) * 100m,
                2,
                MidpointRounding.AwayFromZero)
            : 0m;

        var summary = new ShrinkageSummaryDto(
            TotalWasteQuantity: totalWasteValue,
            TotalAdjustmentLoss: totalAdjustLoss,
            TotalShrinkage: totalShrinkageValue,
            OverallShrinkagePercent: overallPercent,
            TotalShrinkageCost: Math.Round(
                totalShrinkageCost, 4,
                MidpointRounding.AwayFromZero),
            AffectedItems: shrinkageItems.Count);

        return new ShrinkageReportDto(
            Items: shrinkageItems,
            Summary: summary,
            Days: days,
            Currency: "EGP");
    }

    /// <summary>
    /// A reference type, so a missing key yields null in the lookups above instead of a zeroed
    /// value.
    /// </summary>
    private class MovementAgg
    {
        public Guid InventoryItemId { get; init; }
        public decimal TotalQty { get; init; }
        public decimal TotalCost { get; init; }
    }
}
