using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// The reset's write-off. At the rollover, the day's leftover is written off as an ordinary
/// Waste on the stocking at hand. The movement names its day in <c>Reason</c> and carries a
/// reason code, so {@link #ReverseAsync} can find it again and take a mistaken reset's loss
/// back off. A serial-tracked item cannot be written off here.
/// </summary>
public static class DailyResetWriteOff
{
    public readonly record struct Result(string Status, decimal WrittenOffBase);

    public readonly record struct Plan(string Status, decimal WriteOffBase, Guid? StoreId);

    /// <summary>
    /// The preview: the store the day is pinned to (falling back to the branch's selling
    /// store), and what {@link #PostAsync} would write off, without ensuring anything — zero
    /// when the leftover is nothing or the product is untracked, and never more than the
    /// stock counted in that store.
    /// </summary>
    public static async Task<Plan> PlanAsync(ITenantDbContext db, Guid tenantId,
        DailyAvailabilityDay day, decimal leftover, CancellationToken ct)
    {
        // The pinned store comes first, then the branch's selling store. It can be null, and then
        // the counted stock below is zero.
        var storeId = day.StoreId ?? await StoreDirectory.SellingStoreIdAsync(db, tenantId, day.BranchId, ct);

        if (leftover <= 0)
            return new Plan("None", 0, storeId);

        var (skip, itemId, factor) = await LinkedItemAsync(db, tenantId, day.ProductId, ct);
        if (skip is not null)
            return new Plan(skip, 0, storeId);

        var counted = storeId is { } sid
            ? await db.BranchStocks.AsNoTracking()
                .Where(b => b.InventoryItemId == itemId && b.StoreId == sid)
                .Select(b => b.CurrentStock)
                .FirstOrDefaultAsync(ct)
            : 0m;
        // The leftover is in the product's unit; multiplying by the factor gives base units of the
        // inventory item.
        var wanted = leftover * factor;
        // The write-off is capped at the counted stock, and a negative count is treated as zero.
        // For example, a leftover of 3 with a factor of 0.5 wants 1.5 base units; with 1 counted,
        // 1 is written and the plan reads "Partial".
        var written = Math.Min(wanted, Math.Max(0m, counted));
        // "Posted" only when the whole leftover fits in the counted stock.
        return new Plan(written == wanted ? "Posted" : "Partial", written, storeId);
    }

    public static async Task<Result> PostAsync(ITenantDbContext db, Guid tenantId,
        DailyAvailabilityDay day, decimal leftover, CancellationToken ct)
    {
        // Nothing is read or locked when there is no leftover.
        if (leftover <= 0)
            return new Result("None", 0);

        var (skip, itemId, factor) = await LinkedItemAsync(db, tenantId, day.ProductId, ct);
        if (skip is not null)
            return new Result(skip, 0);

        var item = await db.InventoryItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == itemId, ct)
                   ?? throw new DomainException("DAILY_AVAILABILITY_INVALID", "The product's inventory item is gone.")
                       { Details = new { reason = "itemMissing" } };
        if (item.TrackingMode == "Serial")
            throw new DomainException("DAILY_AVAILABILITY_INVALID",
                    "A serial-tracked item is counted one by one.")
                { Details = new { reason = "serial" } };

        // The store is locked before the stocking is read, so the quantity read below and the
        // adjustment made to it cannot interleave with another write to that store.
        var store = await LockDayStoreAsync(db, tenantId, day, ct);
        var stock = await BatchLedger.GetOrCreateStockAsync(db, tenantId, store, itemId, ct);

        var wanted = leftover * factor;
        // The same cap as the preview, but on the stocking row fetched after the store is locked,
        // so the quantity reflects stock no concurrent write can change before this one is saved.
        var quantity = Math.Min(wanted, Math.Max(0m, stock.CurrentStock));
        if (quantity <= 0)
            // The shelf is empty in fact — nothing to write off, and nothing is recorded as
            // though there were.
            return new Result("Partial", 0);
        var reason = ReasonOf(day.BusinessDate);

        var slices = new List<BatchLedger.LotSlice>();
        // Batches are drawn only for items that keep them; the slices record how much each batch
        // gave up, so the movements can be split per batch.
        if (BatchLedger.KeepsBatches(item))
            slices = BatchLedger.Slices((await BatchLedger.RemoveAsync(db, item, tenantId, store,
                quantity, stock.CostPrice, ct)).Allocations, quantity);

        var movements = new List<StockMovement>();
        if (slices.Count > 0)
            // One movement per batch that lost the stock, each carrying the reason code that
            // lets {#ReverseAsync} find the movements again.
            foreach (var slice in slices)
                movements.Add(StockMovement.CreateWaste(tenantId, store, itemId,
                    slice.Quantity, item.BaseUomId, slice.Quantity,
                    BatchLedger.SliceCost(item, slice.Batch, stock.CostPrice),
                    Guid.Empty, reason, slice.Batch?.Id, "DailyReset", slice.Batch?.BatchNumber, slice.Batch?.ExpiryDate));
        else
            movements.Add(StockMovement.CreateWaste(tenantId, store, itemId, quantity,
                item.BaseUomId, quantity, BatchLedger.SliceCost(item, null, stock.CostPrice), Guid.Empty,
                reason, reasonCode: "DailyReset"));

        db.StockMovements.AddRange(movements);
        // The stocking is lowered by the same total the movements record, so the movements and the
        // count stay in step.
        stock.AdjustQuantity(-quantity);

        return new Result(quantity == wanted ? "Posted" : "Partial", quantity);
    }

    /// <summary>
    /// Undo the write-off {@link #PostAsync} posted for this day: the net Waste each stocking
    /// and batch took is restored to the batch and to the stocking, with the correction
    /// posted as Waste reversals. Stores are locked one at a time, in a stable order.
    /// </summary>
    public static async Task<decimal> ReverseAsync(ITenantDbContext db, Guid tenantId,
        DailyAvailabilityDay day, CancellationToken ct)
    {
        var itemId = await db.Products.AsNoTracking().Where(p => p.Id == day.ProductId)
            .Select(p => p.InventoryItemId).FirstOrDefaultAsync(ct);
        // A product that is gone or has no linked item has nothing to reverse.
        if (itemId is not Guid item)
            return 0;

        var reason = ReasonOf(day.BusinessDate);
        // Only this day's reset Waste for the item at this branch is read, matched by reason code
        // and the day's date in Reason. Grouping by store and batch nets any earlier reversals
        // against the waste, so a second reverse finds nothing left over zero and restores nothing
        // twice.
        var net = (await db.StockMovements.AsNoTracking()
                .Where(m => m.InventoryItemId == item && m.BranchId == day.BranchId
                            && m.Type == "Waste" && m.ReasonCode == "DailyReset" && m.Reason == reason)
                .ToListAsync(ct))
            .GroupBy(m => new { m.StoreId, m.BatchStockId })
            .Select(g => (First: g.First(), Base: -g.Sum(m => m.QuantityInBaseUnit)))
            .Where(x => x.Base > 0)
            .OrderBy(x => x.First.StoreId)
            .ToList();
        var total = 0m;

        // Stores are taken in StoreId order, one lock at a time, so two reversals that touch the
        // same stores always lock them in the same order.
        foreach (var byStore in net.GroupBy(x => x.First.StoreId))
        {
            var store = StoreRef.Of(byStore.First().First);
            await StoreDirectory.LockExistingAsync(db, tenantId, store, ct);
            var stock = await BatchLedger.GetOrCreateStockAsync(db, tenantId, store, item, ct);
            foreach (var (sample, quantity) in byStore)
            {
                // Only a movement that named a batch has a batch row to restore; a movement with
                // no batch is restored to the stocking alone.
                var shelf = sample.BatchStockId is { } batchId
                    ? await db.BatchStocks.FirstOrDefaultAsync(b => b.Id == batchId, ct)
                    : null;
                shelf?.Reverse(quantity);
                db.StockMovements.Add(StockMovement.CreateWasteReversal(tenantId, store, item,
                    quantity, sample.UomId, sample.CostPerUnit, Guid.Empty, reason, "DailyReset",
                    shelf?.Id, shelf?.BatchNumber, shelf?.ExpiryDate));
                stock.AdjustQuantity(quantity);
                total += quantity;
            }
        }
        return total;
    }

    /// <summary>
    /// The invariant culture fixes the date text, so Reason matches between posting and reversing
    /// whatever culture the server runs in.
    /// </summary>
    private static string ReasonOf(DateOnly businessDate)
        => businessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The inventory item the product is linked to, and the factor {@link #PostAsync}
    /// measures the shelf's quantity in. Skipped when inventory is off for the tenant or the
    /// product has no item to count.
    /// </summary>
    private static async Task<(string? Skip, Guid ItemId, decimal Factor)> LinkedItemAsync(
        ITenantDbContext db, Guid tenantId, Guid productId, CancellationToken ct)
    {
        var on = await db.FeatureFlags.AsNoTracking()
            .Where(f => f.TenantId == tenantId && f.FeatureName == "Inventory")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);
        // A tenant with no "Inventory" flag row reads as false and is skipped, as if inventory
        // were switched off.
        if (!on)
            return ("FeatureOff", Guid.Empty, 1m);

        var product = await db.Products.AsNoTracking().Where(p => p.Id == productId)
            .Select(p => new { p.InventoryItemId, p.InventoryUnitFactor })
            .FirstOrDefaultAsync(ct);
        // A missing product and a product with no item both read as "NotLinked".
        return product?.InventoryItemId is not Guid item
            ? ("NotLinked", Guid.Empty, 1m)
            : ((string?)null, item, product.InventoryUnitFactor);
    }

    private static async Task<StoreRef> LockDayStoreAsync(ITenantDbContext db, Guid tenantId,
        DailyAvailabilityDay day, CancellationToken ct)
    {
        // Pinned: lock the one the day recorded.
        if (day.StoreId is { } pinned)
        {
            var store = await StoreDirectory.ResolveExistingAsync(db, tenantId, day.BranchId, pinned, ct);
            await StoreDirectory.LockExistingAsync(db, tenantId, store, ct);
            return store;
        }

        // Unpinned: the branch's selling store, resolved for writing; see StoreDirectory.
        return await StoreDirectory.ResolveSellingForWriteAsync(db, tenantId, day.BranchId, ct);
    }
}
