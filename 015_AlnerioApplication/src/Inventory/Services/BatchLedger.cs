/*
 * Keeps per-lot stock records in step with a store's running stock. It decides which items keep
 * lots and which are costed by lot, takes quantities out of open lots through BatchSelector and
 * prices them, receives stock into new or existing lots, and flags lots under active recall.
 * Removals only change tracked entities in memory and nothing here saves, so the caller's context
 * must save the changes. Receiving first pays off any negative stock from the received lot.
 * GetOrCreateStockAsync returns a store's stock row, creating one at zero stock with a seed cost
 * when none exists.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

public static class BatchLedger
{
    public static bool KeepsBatches(InventoryItem item) =>
        KeepsBatches(item.TrackingMode, item.CostingMethod);

    /// <summary>
    /// Batch tracking always keeps lots, while Basic tracking keeps them only under FIFO or FEFO
    /// costing; any other mode returns false.
    /// </summary>
    public static bool KeepsBatches(string trackingMode, string costingMethod) =>
        trackingMode == "Batch"
        || (trackingMode == "Basic"
            && costingMethod is "FIFO" or "FEFO");

    public static bool PicksFifo(InventoryItem item) => PicksFifo(item.CostingMethod);

    /// <summary>
    /// Only the exact string FIFO gives true, so FEFO and every other method pass false as the
    /// picking-order flag to SelectForRemoval.
    /// </summary>
    public static bool PicksFifo(string costingMethod) => costingMethod == "FIFO";

    public static bool CostsByBatch(InventoryItem item) =>
        item.CostingMethod is "FIFO" or "FEFO";

    /// <summary>
    /// The set compares ordinally, so lot numbers match case-sensitively, and duplicate recalls
    /// collapse to one entry.
    /// </summary>
    public static async Task<HashSet<string>> ActiveRecallLotsAsync(
        ITenantDbContext db, Guid tenantId, CancellationToken ct) =>
        new(await db.BatchRecalls.AsNoTracking()
                .Where(r => r.TenantId == tenantId && r.Status == "Active")
                .Select(r => r.LotNumber)
                .ToListAsync(ct),
            StringComparer.Ordinal);

    /// <summary>
    /// A batch counts as recalled when its lot number, its batch number or its origin batch number
    /// is in the set. An empty set returns false without checking anything.
    /// </summary>
    public static bool IsRecalled(BatchStock batch, IReadOnlySet<string> recalledLots) =>
        recalledLots.Count > 0
        && ((batch.LotNumber != null && recalledLots.Contains(batch.LotNumber))
            || recalledLots.Contains(batch.BatchNumber)
            || (batch.OriginBatchNumber != null
                && recalledLots.Contains(batch.OriginBatchNumber)));

    public static Task<List<BatchStock>> LoadOpenBatchesAsync(
        ITenantDbContext db, Guid tenantId, StoreRef store, Guid inventoryItemId,
        CancellationToken ct)
    {
        var storeId = store.Require().StoreId;
        // The query is tracked, so Deduct calls made later on these rows are saved with the
        // context. Lots with nothing remaining are left out.
        return db.BatchStocks
            .Where(b => b.TenantId == tenantId && b.StoreId == storeId
                && b.InventoryItemId == inventoryItemId && b.RemainingQuantity > 0)
            .ToListAsync(ct);
    }

    public static async Task<(List<BatchSelector.BatchAllocation> Allocations, decimal Cost)> RemoveAsync(
        ITenantDbContext db, InventoryItem item, Guid tenantId, StoreRef store,
        decimal quantity, decimal storeAverageCost, CancellationToken ct)
    {
        var batches = await LoadOpenBatchesAsync(db, tenantId, store, item.Id, ct);
        return Remove(item, batches, quantity, storeAverageCost);
    }

    public static (List<BatchSelector.BatchAllocation> Allocations, decimal Cost) Remove(
        InventoryItem item, IEnumerable<BatchStock> batches,
        decimal quantity, decimal branchAverageCost)
    {
        // The allocations can cover less than the quantity asked for. BlendedCost prices that
        // shortfall at the average cost.
        var allocations = BatchSelector.SelectForRemoval(batches, quantity, PicksFifo(item));
        foreach (var allocation in allocations)
            allocation.Batch.Deduct(allocation.Quantity);
        return (allocations, BlendedCost(item, allocations, quantity, branchAverageCost));
    }

    /// <summary>
    /// Falls back to the average cost when there is no lot or the item is not costed by batch.
    /// </summary>
    public static decimal SliceCost(InventoryItem item, BatchStock? lot, decimal branchAverageCost) =>
        lot is null || !CostsByBatch(item) ? branchAverageCost : lot.CostPerUnit;

    public static decimal RemoveFromLot(InventoryItem item, BatchStock lot, Guid tenantId,
        StoreRef store, decimal quantity, decimal storeAverageCost)
    {
        // Ownership is checked before anything is deducted, so a lot from another tenant, item or
        // store is left untouched.
        if (lot.TenantId != tenantId || lot.InventoryItemId != item.Id
            || lot.StoreId != store.Require().StoreId)
            throw new DomainException(
                    "SUPPLIER_RETURN_LOT_MISMATCH",
                    "This lot is not this item's in this store.")
                { Details = new { lotNumber = lot.BatchNumber } };

        // Only the insufficient-stock error is rethrown under a supplier-return code with the
        // available amount; any other exception propagates unchanged.
        try { lot.Deduct(quantity); }
        catch (DomainException e) when (e.Code == "BATCH_INSUFFICIENT_STOCK")
        {
            throw new DomainException(
                    "SUPPLIER_RETURN_LOT_INSUFFICIENT",
                    $"Lot {lot.BatchNumber} holds only {lot.RemainingQuantity}.")
                { Details = new { lotNumber = lot.BatchNumber, available = lot.RemainingQuantity } };
        }
        return SliceCost(item, lot, storeAverageCost);
    }

    public static async Task<BatchStock?> FindLotAsync(
        ITenantDbContext db, Guid tenantId, StoreRef store,
        Guid inventoryItemId, string batchNumber, CancellationToken ct)
    {
        var storeId = store.Require().StoreId;
        // Checks tracked entities first so that a lot added earlier in the same unit of work, but
        // not yet saved, is found. Only then does it query the database.
        return db.BatchStocks.Local.FirstOrDefault(b =>
                 b.TenantId == tenantId && b.StoreId == storeId
                 && b.InventoryItemId == inventoryItemId && b.BatchNumber == batchNumber)
         ?? await db.BatchStocks.FirstOrDefaultAsync(b =>
                 b.TenantId == tenantId && b.StoreId == storeId
                 && b.InventoryItemId == inventoryItemId && b.BatchNumber == batchNumber,
                 ct);
    }

    public static BatchStock ReceiveIntoLot(
        ITenantDbContext db, BatchStock? existing, Guid tenantId, Guid inventoryItemId,
        StoreRef store, string batchNumber, DateTime? expiryDate, Guid movementId,
        decimal quantity, decimal costPerUnit, decimal stockBeforeInflow)
    {
        BatchStock lot;
        if (existing is not null)
        {
            // Negative costs are clamped to zero before the lot receives them.
            existing.Receive(quantity, Math.Max(0, costPerUnit), expiryDate);
            lot = existing;
        }
        else
        {
            lot = BatchStock.Create(
                tenantId, inventoryItemId, store, batchNumber, expiryDate,
                movementId, quantity, Math.Max(0, costPerUnit));
            db.BatchStocks.Add(lot);
        }
        // Example: stock before inflow is -3 and 10 arrive, so 3 are deducted from the lot,
        // leaving 7.
        SettleDeficit(lot, stockBeforeInflow, quantity);
        return lot;
    }

    public static decimal BlendedCost(InventoryItem item,
        IReadOnlyCollection<BatchSelector.BatchAllocation> allocations, decimal quantity,
        decimal branchAverageCost)
    {
        // Returns the average cost for items not costed by batch, and for a zero or negative
        // quantity, which also avoids dividing by zero.
        if (!CostsByBatch(item) || quantity <= 0) return branchAverageCost;

        var inLots = allocations.Sum(a => a.Quantity);
        // Example: 4 units from a lot at 10 with a quantity of 6 and an average of 12 give (40 + 2
        // × 12) / 6 ≈ 10.67.
        var total = allocations.Sum(a => a.Quantity * a.Batch.CostPerUnit)
                    + Math.Max(0, quantity - inLots) * branchAverageCost;
        return total / quantity;
    }

    public sealed record LotSlice(decimal Quantity, BatchStock Batch);

    public static List<LotSlice> Slices(
        IReadOnlyCollection<BatchSelector.BatchAllocation> allocations, decimal quantity)
    {
        var slices = allocations
            .Select(a => new LotSlice(a.Quantity, a.Batch))
            .ToList();

        var unlotted = quantity - allocations.Sum(a => a.Quantity);
        // The remainder that no lot covered gets a null batch, so SliceCost prices it at the
        // average cost.
        if (unlotted > 0) slices.Add(new LotSlice(unlotted, null!));

        return slices;
    }

    /// <summary>
    /// Example: stock of -5 with an inflow of 3 gives min(3, 5) = 3. Stock of 2 gives 0, and a
    /// negative inflow gives 0.
    /// </summary>
    public static decimal DeficitCovered(decimal stockBeforeInflow, decimal inflow) =>
        Math.Min(Math.Max(0, inflow), Math.Max(0, -stockBeforeInflow));

    public static void SettleDeficit(BatchStock lot, decimal stockBeforeInflow, decimal inflow)
    {
        // The amount is capped at what the lot holds, so Deduct is never asked for more than the
        // lot has.
        var owed = Math.Min(DeficitCovered(stockBeforeInflow, inflow), lot.RemainingQuantity);
        if (owed > 0) lot.Deduct(owed);
    }

    public static BatchStock CreateAdjustmentBatch(
        Guid tenantId, Guid inventoryItemId, StoreRef store, Guid movementId,
        decimal quantity, decimal costPerUnit)
    {
        // The batch number comes from the movement id as 32 hex digits without dashes, and the
        // batch has no expiry.
        return BatchStock.Create(
            tenantId, inventoryItemId, store, $"ADJ-{movementId:N}", null, movementId,
            quantity, Math.Max(0, costPerUnit));
    }
        public static async Task<BranchStock> GetOrCreateStockAsync(
        ITenantDbContext db, Guid tenantId, StoreRef store,
        Guid inventoryItemId, CancellationToken ct, decimal? seedCost = null)
    {
        StoreDirectory.EnsureTransaction(db);

        var at = store.Require();

        // The database is queried first, then tracked entities, so a row added but not yet saved
        // is still returned rather than duplicated.
        var stock = await db.BranchStocks.FirstOrDefaultAsync(bs =>
                        bs.InventoryItemId == inventoryItemId && bs.StoreId == at.StoreId
                        && bs.TenantId == tenantId,
                    ct);
        if (stock is not null) return stock;

        var local = db.BranchStocks.Local.FirstOrDefault(bs =>
            bs.InventoryItemId == inventoryItemId && bs.StoreId == at.StoreId
            && bs.TenantId == tenantId);
        if (local is not null) return local;

        if (!await db.Stores.AnyAsync(s => s.Id == at.StoreId && s.TenantId == tenantId, ct))
        {
            // When the store is missing and its id equals the branch id, a missing branch is
            // reported as a branch not found; every other case reports the store as not found.
            if (at.StoreId == at.BranchId
                && !await db.Branches.AsNoTracking().AnyAsync(
                    b => b.Id == at.BranchId && b.TenantId == tenantId, ct))
                throw new Common.Exceptions.NotFoundException(
                    "Branch", at.BranchId);

            throw StoreDirectory.NotFound(at.StoreId);
        }

        // An explicit seed cost wins over the computed one. The cost is clamped to zero, and the
        // new row starts with no stock.
        var seed = seedCost ??
                   await NewStockRowCost.ForAsync(db, tenantId, at, inventoryItemId, ct);
        var created = BranchStock.Create(tenantId, at, inventoryItemId,
            currentStock: 0m, costPrice: Math.Max(0m, seed));
        db.BranchStocks.Add(created);
        return created;
    }
}
