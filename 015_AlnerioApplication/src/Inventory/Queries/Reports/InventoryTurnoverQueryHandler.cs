/*
 * Builds a per-item inventory turnover report for the current tenant, optionally narrowed to one
 * branch and one store. Handle reads current stock rows and the window's stock movements, reduces
 * both to per-item totals in memory, loads active item records and resolves store labels from the
 * item/store pairs it saw. Ratios and classes are then computed per item, and summary counts come
 * from the finished list.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Inventory turnover report. Turnover = sale stock deductions / average item quantity over the window
/// (window start derived from current stock minus net window movements). Ratio &lt; 1 → Slow, &lt; 4 → Normal, ≥ 4 → Fast.
/// Store-scoped and cost-free.
/// </summary>
public class InventoryTurnoverQueryHandler : IRequestHandler<InventoryTurnoverQuery, InventoryTurnoverReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<InventoryTurnoverQueryHandler> _logger;

    public InventoryTurnoverQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<InventoryTurnoverQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<InventoryTurnoverReportDto> Handle(InventoryTurnoverQuery request, CancellationToken ct)
    {
        // Out-of-range requests are pulled into 7 to 365 days, so Days 3 gives a 7-day window and
        // 1000 gives 365; the clamped value is echoed in the result.
        var days = Math.Clamp(request.Days, 7, 365);
        var cutoffDate = DateTime.UtcNow.AddDays(-days);
        _logger.LogInformation("Generating inventory turnover report. Days={Days}, BranchId={BranchId}", days, request.BranchId);

        var currentQ = _db.BranchStocks.AsNoTracking().Where(bs => bs.TenantId == _tenant.TenantId);
        if (request.BranchId != null) currentQ = currentQ.Where(bs => bs.BranchId == request.BranchId.Value);
        if (request.StoreId != null) currentQ = currentQ.Where(bs => bs.StoreId == request.StoreId.Value);

        var stockRows = await currentQ
            .Select(bs => new { bs.InventoryItemId, bs.StoreId, bs.CurrentStock })
            .ToListAsync(ct);

        // An item held in several store or branch rows gets one summed figure.
        var currentStock = stockRows
            .GroupBy(bs => bs.InventoryItemId)
            .ToDictionary(g => g.Key, g => g.Sum(bs => bs.CurrentStock));

        var movQ = _db.StockMovements.AsNoTracking().Where(m => m.TenantId == _tenant.TenantId && m.CreatedAt >= cutoffDate);
        if (request.BranchId != null) movQ = movQ.Where(m => m.BranchId == request.BranchId.Value);
        if (request.StoreId != null) movQ = movQ.Where(m => m.StoreId == request.StoreId.Value);

        var movementRows = await movQ
            .Select(m => new { m.InventoryItemId, m.StoreId, m.Type, m.QuantityInBaseUnit })
            .ToListAsync(ct);

        // This is the net of every movement type in the window, signed as stored, and it is what
        // gets subtracted from current stock to recover starting stock.
        var windowIn = movementRows
            .GroupBy(m => m.InventoryItemId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.QuantityInBaseUnit));

        // Sale deductions and reversals are netted and negated, so deductions stored as -10 plus a
        // reversal of +2 give 8 units sold.
        var windowOut = movementRows
            .Where(m => m.Type == "SaleDeduction" || m.Type == "SaleReversal")
            .GroupBy(m => m.InventoryItemId)
            .ToDictionary(g => g.Key, g => -g.Sum(m => m.QuantityInBaseUnit));

        // Items that only moved during the window, with no stock row, still get a report row.
        var itemIds = new HashSet<Guid>(currentStock.Keys);
        itemIds.UnionWith(windowIn.Keys);

        if (itemIds.Count == 0)
        {
            return new InventoryTurnoverReportDto(new List<TurnoverItemDto>(), 0, 0, 0, 0, days);
        }

        var itemIdList = itemIds.ToList();
        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId && i.IsActive && itemIdList.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Pairs come from rows with non-zero stock and from every movement; items with neither
        // still contribute all their stock rows, so they also get a store label. Duplicate pairs
        // are kept.
        var active = new HashSet<Guid>();
        var stockedPairs = new List<(Guid ItemId, Guid StoreId)>();
        foreach (var r in stockRows.Where(r => r.CurrentStock != 0))
        {
            stockedPairs.Add((r.InventoryItemId, r.StoreId));
            active.Add(r.InventoryItemId);
        }
        foreach (var m in movementRows)
        {
            stockedPairs.Add((m.InventoryItemId, m.StoreId));
            active.Add(m.InventoryItemId);
        }
        stockedPairs.AddRange(
            stockRows.Where(r => !active.Contains(r.InventoryItemId))
                .Select(r => (r.InventoryItemId, r.StoreId)));

        var storeLabels = await ReportRowStores.ForAsync(_db, stockedPairs, ct);

        var result = new List<TurnoverItemDto>();
        foreach (var itemId in itemIds)
        {
            // Inactive items and ids missing from the tenant's catalogue are dropped here, after
            // their store labels were already resolved.
            if (!items.TryGetValue(itemId, out var item)) continue;

            var stock = currentStock.GetValueOrDefault(itemId, 0m);
            // Clamped at zero, so a window where reversals outweigh deductions counts as no sales.
            var saleDeducted = Math.Max(0, windowOut.GetValueOrDefault(itemId, 0m));
            var increases = windowIn.GetValueOrDefault(itemId, 0m);
            // Stock 20 with net movement -8 means a start of 28 and an average of 24; with 8 sold
            // the ratio is 0.33, classed Slow.
            var avgStock = (stock - increases + stock) / 2m;

            decimal turnoverRatio;
            // A zero or negative average with sales recorded gets a fixed ratio of 999, classed
            // Fast; no sales there gives 0.
            if (avgStock > 0) turnoverRatio = Math.Round(saleDeducted / avgStock, 2, MidpointRounding.AwayFromZero);
            else if (saleDeducted > 0) turnoverRatio = 999;
            else turnoverRatio = 0;

            var classification = turnoverRatio >= 4 ? "Fast" : turnoverRatio >= 1 ? "Normal" : "Slow";

            var store = ReportRowStores.Of(storeLabels, itemId);
            result.Add(new TurnoverItemDto(itemId, item.NameAr, item.NameEn, item.SKU,
                Math.Round(avgStock, 4, MidpointRounding.AwayFromZero),
                Math.Round(saleDeducted, 4, MidpointRounding.AwayFromZero),
                turnoverRatio, classification,
                store.StoreId, store.StoreName, store.StoreNames));
        }

        // Sorting descending puts any 999-ratio items first.
        result = result.OrderByDescending(i => i.TurnoverRatio).ToList();

        // The average is taken over already rounded ratios, including any 999 values.
        var avgRatio = result.Count > 0 ? Math.Round(result.Average(i => i.TurnoverRatio), 2, MidpointRounding.AwayFromZero) : 0;
        var fastCount = result.Count(i => i.Classification == "Fast");
        var normalCount = result.Count(i => i.Classification == "Normal");
        var slowCount = result.Count(i => i.Classification == "Slow");

        return new InventoryTurnoverReportDto(result, avgRatio, fastCount, normalCount, slowCount, days);
    }
}
