using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Values the stock of FIFO/FEFO-costed items from the lots actually on the shelf of each store,
/// instead of the store row's average cost. Every other item keeps the average.
/// </summary>
public static class LotCostedStockValue
{
    /// <summary>The open lots of one item in one store: their quantity and their value at lot cost.</summary>
    public readonly record struct ShelfLots(decimal Quantity, decimal Value);

    public static bool IsLotCosted(string costingMethod) =>
        costingMethod is CostingMethods.FIFO or CostingMethods.FEFO;

    /// <summary>
    /// The open lots of the given items, per (item, store), within the optional branch, store and
    /// store-list scope. No items, no query.
    /// </summary>
    public static async Task<Dictionary<(Guid ItemId, Guid StoreId), ShelfLots>> LotsOnShelfAsync(
        ITenantDbContext db, Guid tenantId, IReadOnlyCollection<Guid> itemIds, Guid? branchId, Guid? storeId,
        IReadOnlyCollection<Guid>? storeIds = null, CancellationToken ct = default)
    {
        if (itemIds.Count == 0) return [];
        var ids = itemIds.ToList();
        var lots = db.BatchStocks.AsNoTracking()
            .Where(b => b.TenantId == tenantId && ids.Contains(b.InventoryItemId) && b.RemainingQuantity > 0);
        if (branchId.HasValue) lots = lots.Where(b => b.BranchId == branchId.Value);
        if (storeId.HasValue) lots = lots.Where(b => b.StoreId == storeId.Value);
        if (storeIds is not null)
        {
            var stores = storeIds.ToList();
            lots = lots.Where(b => stores.Contains(b.StoreId));
        }
        return Group(await lots
            .Select(b => new LotRow(b.InventoryItemId, b.StoreId, b.RemainingQuantity, b.CostPerUnit))
            .ToListAsync(ct));
    }

    /// <summary>The open lots of every lot-costed item within the optional branch and store.</summary>
    public static async Task<Dictionary<(Guid ItemId, Guid StoreId), ShelfLots>> LotsOnShelfInScopeAsync(
        ITenantDbContext db, Guid? branchId, Guid? storeId, CancellationToken ct)
    {
        var lots = from b in db.BatchStocks.AsNoTracking()
                   join i in db.InventoryItems.AsNoTracking() on b.InventoryItemId equals i.Id
                   where b.TenantId == i.TenantId && b.RemainingQuantity > 0
                         && (i.CostingMethod == CostingMethods.FIFO || i.CostingMethod == CostingMethods.FEFO)
                   select b;
        if (branchId.HasValue) lots = lots.Where(b => b.BranchId == branchId.Value);
        if (storeId.HasValue) lots = lots.Where(b => b.StoreId == storeId.Value);
        return Group(await lots
            .Select(b => new LotRow(b.InventoryItemId, b.StoreId, b.RemainingQuantity, b.CostPerUnit))
            .ToListAsync(ct));
    }

    /// <summary>
    /// The value of one store row. A lot-costed row in stock with lots on the shelf takes the lots'
    /// cost for the part they cover (at their mean cost when they hold more than the row) and the
    /// average for any part they do not; every other row is stock times the average.
    /// </summary>
    public static decimal RowValue(bool isLotCosted, IReadOnlyDictionary<(Guid ItemId, Guid StoreId), ShelfLots> lots,
        Guid itemId, Guid storeId, decimal currentStock, decimal averageCost)
    {
        if (!isLotCosted || currentStock <= 0
            || !lots.TryGetValue((itemId, storeId), out var shelf) || shelf.Quantity <= 0)
            return currentStock * averageCost;
        var covered = Math.Min(shelf.Quantity, currentStock);
        return shelf.Value / shelf.Quantity * covered + (currentStock - covered) * averageCost;
    }

    /// <summary>The unit cost <see cref="RowValue"/> implies; the average when nothing is in stock.</summary>
    public static decimal RowUnitCost(bool isLotCosted, IReadOnlyDictionary<(Guid ItemId, Guid StoreId), ShelfLots> lots,
        Guid itemId, Guid storeId, decimal currentStock, decimal averageCost) =>
        currentStock > 0
            ? Math.Round(RowValue(isLotCosted, lots, itemId, storeId, currentStock, averageCost) / currentStock, 4,
                MidpointRounding.AwayFromZero)
            : averageCost;

    private sealed record LotRow(Guid ItemId, Guid StoreId, decimal Remaining, decimal Cost);

    // Summed in memory: decimal aggregates do not translate on every provider (SQLite).
    private static Dictionary<(Guid ItemId, Guid StoreId), ShelfLots> Group(List<LotRow> rows) =>
        rows.GroupBy(r => (r.ItemId, r.StoreId))
            .ToDictionary(g => g.Key, g => new ShelfLots(g.Sum(r => r.Remaining), g.Sum(r => r.Remaining * r.Cost)));
}
