using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// The batch side of a store transfer, shared by the immediate command and the
/// confirmation of a channel transfer: which lots leave the source, where they
/// land, and the cost that moves with them.
/// </summary>
public static class StockTransferLedger
{
    /// <summary>How one source lot section descends to the destination.</summary>
    public sealed record PlannedSlice(BatchStock Lot, decimal Quantity, decimal Cost);

    /// <summary>
    /// The whole of one transfer's batch arithmetic, computed without persisting.
    ///
    /// <para>The dry run calculates the same picks and value the move will.
    /// Forecasting it through the real planner keeps the preview and the commit
    /// from drifting apart.</para>
    /// </summary>
    public sealed record TransferPlan(
        IReadOnlyList<PlannedSlice> Slices,
        decimal Value,
        decimal DestinationDebt);

    /// <summary>
    /// Plan how a transfer of <paramref name="quantity"/> is taken from
    /// <paramref name="sourceLots"/> and what it is worth — for a named lot, that
    /// lot alone, and otherwise according to how stock is consumed here; priced by
    /// lot or at <paramref name="sourceAverage"/> depending on how the item is costed.
    /// <paramref name="sourceStock"/> and <paramref name="destinationStockBefore"/>
    /// are the figures the aggregate header was moved by, so the caller's guard and
    /// the planner cannot disagree about what is on the shelf.
    /// </summary>
    public static TransferPlan Plan(
        InventoryItem item,
        IReadOnlyList<BatchStock> sourceLots,
        BatchStock namedLot,
        decimal quantity,
        decimal sourceAverage,
        decimal sourceStock,
        decimal destinationStockBefore,
        DateOnly today,
        IReadOnlySet<string> recalledLots)
    {
        // The same cover check runs here as well as in MoveAsync, so a dry run that calls Plan
        // directly refuses what the move would refuse.
        var lotsTotal = sourceLots.Sum(l => l.RemainingQuantity);
        if (lotsTotal < sourceStock)
            throw LotsDoNotCover(item, sourceStock, lotsTotal, null, null);

        List<BatchSelector.BatchAllocation> allocations;
        if (namedLot is not null)
        {
            // A named lot must hold the whole quantity by itself. It is never topped up from other
            // lots.
            if (namedLot.RemainingQuantity < quantity)
                throw new DomainException(
                    "TRANSFER_LOT_INSUFFICIENT",
                    $"Lot {namedLot.BatchNumber} holds only {namedLot.RemainingQuantity}.")
                { Details = new { batch = namedLot.BatchNumber, available = namedLot.RemainingQuantity } };

            allocations = [new BatchSelector.BatchAllocation(namedLot, quantity)];
        }
        else
        {
            // Without a named lot, the selector decides the order in which lots are taken, and
            // whether recalled lots are skipped, using the item's consumption rule and today's
            // date.
            allocations = BatchSelector.SelectForTransfer(
                sourceLots.ToList(), quantity, BatchLedger.PicksFifo(item), today, recalledLots);
        }

        var byLot = BatchLedger.CostsByBatch(item);
        // A batch-costed item carries each lot's own cost. Any other item carries the source
        // average on every slice.
        var slices = allocations
            .Select(a => new PlannedSlice(a.Batch, a.Quantity, byLot ? a.Batch.CostPerUnit : sourceAverage))
            .ToList();
        // Each slice adds quantity times cost. Slices of 4 at 10 and 6 at 12 give 112.
        var value = slices.Sum(s => s.Quantity * s.Cost);
        // This is the part of the arriving quantity that repays the destination's shortfall,
        // worked out from its stock before this transfer.
        var debt = BatchLedger.DeficitCovered(destinationStockBefore, quantity);

        return new TransferPlan(slices, value, debt);
    }

    /// <summary>
    /// Take one line's quantity out of the source store's ledger, credit the
    /// destination, and return the movements.
    /// <para>
    /// Shared by the immediate command and the channel transfer's confirmation, so an
    /// unlaunchable physical move — an oversell at the source, a serial that has
    /// already left the source — is refused at either moment rather than committed as
    /// movements that quietly push on-hand negative.</para>
    /// </summary>
    public static async Task<LineMove> MoveAsync(
        ITenantDbContext db, Guid tenantId, Guid userId, Guid transferId, string number,
        InventoryItem item, UnitOfMeasurement uom, StoreRef source, StoreRef destination,
        decimal quantity, decimal quantityInBase, Guid? namedLotId,
        IReadOnlyList<string>? serialNumbers, DateOnly today, IReadOnlySet<string> recalledLots,
        CancellationToken ct)
    {
        // The database query cannot see a row added earlier in this unit of work but not yet
        // saved. The tracked Local set is searched next, so two lines for the same item and store
        // find the same row.
        var sourceRow = await db.BranchStocks.FirstOrDefaultAsync(
                            b => b.TenantId == tenantId && b.StoreId == source.StoreId
                              && b.InventoryItemId == item.Id, ct)
                        ?? db.BranchStocks.Local.FirstOrDefault(
                            b => b.StoreId == source.StoreId && b.InventoryItemId == item.Id)
                        ?? throw Short(item, source, 0, quantityInBase);
        if (sourceRow.CurrentStock < quantityInBase)
            // Throwing here names what the store holds — and it must fire for an item
            // with no lot rows at all, which never reach the batch planner.
            throw Short(item, source, sourceRow.CurrentStock, quantityInBase);

        // The destination row is settled before the lots are touched, so a store that
        // has never held the item gets one, priced at the source's cost.
        var destinationRow = await BatchLedger.GetOrCreateStockAsync(
            db, tenantId, destination, item.Id, ct, seedCost: sourceRow.CostPrice);
        var destinationBefore = destinationRow.CurrentStock;

        var movements = new List<StockMovement>();
        BatchStock? singleLot = null;
        decimal value;

        if (item.TrackingMode == "Serial")
        {
            if (serialNumbers is null || serialNumbers.Count == 0)
                throw new DomainException(
                    "SERIAL_NUMBERS_REQUIRED",
                    "Serial numbers are required to transfer a serial-tracked item.");
            // The count must match the base quantity exactly, one serial per unit. A fractional
            // base quantity can never match.
            if (serialNumbers.Count != quantityInBase)
                throw new DomainException(
                    "TRANSFER_SERIAL_COUNT_MISMATCH",
                    $"Transferring {quantityInBase} units needs exactly {quantityInBase} serial numbers; {serialNumbers.Count} were given.")
                { Details = new { expected = quantityInBase, got = serialNumbers.Count } };

            // A serial that is not sitting on the source store is refused outright.
            var records = await SerialLedger.LoadForRemovalAsync(
                db, tenantId, item.Id, source, serialNumbers, quantityInBase, ct);
            // Each record is re-homed to the destination. No lot rows are touched for serials.
            foreach (var record in records)
                record.MoveTo(destination);

            // Serial moves are priced at the source row's carrying cost, not per unit.
            value = quantityInBase * sourceRow.CostPrice;
            movements.AddRange(Pair(
                tenantId, userId, transferId, number, item.Id, source, destination,
                quantity, uom.Id, quantityInBase, sourceRow.CostPrice,
                lot: null, destinationLotId: null,
                inId: Guid.NewGuid(), destinationLot: null));
        }
        else if (BatchLedger.KeepsBatches(item))
        {
            var sourceLots = await BatchLedger.LoadOpenBatchesAsync(
                db, tenantId, source, item.Id, ct);
            var covered = sourceLots.Sum(l => l.RemainingQuantity);
            // Stock that the open lots cannot account for would leave the planner picking from
            // lots that fall short. The store name is looked up only on this failure path, for the
            // message.
            if (covered < sourceRow.CurrentStock)
            {
                var storeName = await db.Stores.AsNoTracking()
                    .Where(s => s.TenantId == tenantId && s.Id == source.StoreId)
                    .Select(s => s.Name)
                    .FirstOrDefaultAsync(ct);
                throw LotsDoNotCover(item, sourceRow.CurrentStock, covered, source.StoreId, storeName);
            }

            // A named lot may already have been emptied; it is then looked up among
            // all of the item's lots in the source store rather than refused.
            BatchStock? namedLot = null;
            if (namedLotId is { } named)
            {
                var open = sourceLots.FirstOrDefault(l => l.Id == named);
                // A lot found outside the open set still has to belong to this tenant, item and
                // source store. Otherwise the transfer is refused.
                namedLot = open ?? await EmptiedLotAsync(db, tenantId, source, item.Id, named, ct)
                    ?? throw new DomainException(
                        "TRANSFER_LOT_MISMATCH",
                        "This lot is not this item's in the source store.");
            }

            var plan = Plan(item, sourceLots, namedLot, quantityInBase, sourceRow.CostPrice,
                             sourceRow.CurrentStock, destinationBefore, today,
                             recalledLots);

            // The destination's debt is repaid out of the arriving slices.
            var debt = plan.DestinationDebt;

            foreach (var slice in plan.Slices)
            {
                var from = slice.Lot;
                // One id per slice. It becomes both the in-movement's id and the source document
                // of any new destination lot, which ties the lot to its movement.
                var transferInId = Guid.NewGuid();

                // The receiving lot is found by its batch number alone.
                var lot = await BatchLedger.FindLotAsync(
                    db, tenantId, destination, item.Id, from.BatchNumber, ct);

                Guid? destinationLotId = null;
                if (lot is not null
                    && ReturnRestock.CanMerge(lot, from.ExpiryDate, from.LotNumber, from.ManufacturerName))
                {
                    lot.Receive(slice.Quantity, from.CostPerUnit, from.ExpiryDate);
                    // Only gaps are filled. Values the destination lot already records are kept.
                    lot.LotNumber ??= from.LotNumber;
                    lot.ManufacturerName ??= from.ManufacturerName;
                    destinationLotId = lot.Id;
                }
                else
                {
                    // A batch number already held at the destination by a lot that
                    // cannot take this one gets a number of its own and records the
                    // number it came from.
                    var numberTaken = lot is not null;
                    // The id-based number cannot collide with the batch number already held. It is
                    // unique for each slice.
                    lot = BatchStock.Create(
                        tenantId, item.Id, destination,
                        numberTaken ? $"RET-{transferInId:N}" : from.BatchNumber,
                        from.ExpiryDate, transferInId, slice.Quantity, from.CostPerUnit, null);
                    lot.ManufacturerName = from.ManufacturerName;
                    lot.LotNumber = from.LotNumber;
                    // The first origin is kept across repeated hops. Only when the number was
                    // changed does the lot's own batch number become the origin.
                    lot.RecordOrigin(numberTaken
                        ? from.OriginBatchNumber ?? from.BatchNumber
                        : from.OriginBatchNumber);
                    db.BatchStocks.Add(lot);
                }

                // The debt is repaid from each arriving section only as far as it covers.
                var repaid = Math.Min(debt, slice.Quantity);
                if (repaid > 0m)
                {
                    lot.Deduct(repaid);
                    debt -= repaid;
                }

                // The source lot falls by the full slice, whatever part of it went to repay the
                // destination.
                from.Deduct(slice.Quantity);
                movements.AddRange(Pair(
                    tenantId, userId, transferId, number, item.Id, source, destination,
                    slice.Quantity, item.BaseUomId, slice.Quantity, slice.Cost,
                    lot: from, destinationLotId: destinationLotId, inId: transferInId,
                    destinationLot: lot));
            }
            value = plan.Value;
            // A single-slice move reports its lot. Multi-slice moves report none.
            singleLot = plan.Slices.Count == 1 ? plan.Slices[0].Lot : null;
        }
        else
        {
            // Not batch-tracked: the move is priced at the source's carrying cost.
            value = quantityInBase * sourceRow.CostPrice;
            movements.AddRange(Pair(
                tenantId, userId, transferId, number, item.Id, source, destination,
                quantity, uom.Id, quantityInBase, sourceRow.CostPrice,
                lot: null, destinationLotId: null,
                inId: Guid.NewGuid(), destinationLot: null));
        }

        // The header rows move by the base quantity on every path: serial, batch and untracked.
        sourceRow.AdjustQuantity(-quantityInBase);
        // This is the per-unit cost of what arrived. A value of 150 over 10 units gives 15. The
        // zero check keeps a zero-quantity line from dividing by zero; it falls back to the
        // source's cost.
        var avgSell = quantityInBase > 0 ? value / quantityInBase : sourceRow.CostPrice;
        // The weighted average is taken before AdjustQuantity, so it blends the stock held before
        // arrival with the incoming quantity. For example, 10 units at 12 plus 10 arriving at 15
        // gives 13.5. Moving this call after the adjustment would count the arrival twice.
        destinationRow.SetCostPrice(InventoryCalculations.WeightedAverageCost(
            destinationRow.CurrentStock, destinationRow.CostPrice, quantityInBase, avgSell));
        destinationRow.AdjustQuantity(quantityInBase);

        db.StockMovements.AddRange(movements);
        return new LineMove(movements, value, singleLot);
    }

    /// <summary>A lot of this item in the source store, whether open or emptied.</summary>
    private static Task<BatchStock?> EmptiedLotAsync(
        ITenantDbContext db, Guid tenantId, StoreRef source, Guid itemId, Guid lotId,
        CancellationToken ct) =>
        db.BatchStocks.FirstOrDefaultAsync(
            b => b.Id == lotId && b.TenantId == tenantId && b.StoreId == source.StoreId
              && b.InventoryItemId == itemId, ct);

    /// <summary>The refusal when a store's lots do not account for its stock.</summary>
    private static DomainException LotsDoNotCover(
        InventoryItem item, decimal stock, decimal covered, Guid? storeId, string? storeName) =>
        new(
            "TRANSFER_LOTS_DO_NOT_COVER_STOCK",
            $"The lots of this item cover {covered} of the {stock} in stock. Count or reconcile it first.")
        {
            Details = new
            {
                itemNameAr = item.NameAr,
                itemNameEn = item.NameEn,
                stock,
                covered,
                storeId,
                storeName,
            },
        };

    /// <summary>
    /// The out/in pair for one slice, both at the same cost. The in-movement takes
    /// the id the caller minted for it.
    /// </summary>
    private static IEnumerable<StockMovement> Pair(
        Guid tenantId, Guid userId, Guid transferId, string number, Guid itemId,
        StoreRef source, StoreRef destination, decimal quantity, Guid uomId,
        decimal quantityInBase, decimal cost, BatchStock? lot,
        Guid? destinationLotId, Guid inId, BatchStock? destinationLot = null)
    {
        // The out-movement carries negated quantities. Both halves share one cost, so the value
        // leaving equals the value arriving.
        yield return StockMovement.CreateTransferOut(
            tenantId, source, itemId, -quantity, uomId, -quantityInBase, cost,
            userId, number, "Transfer", transferId,
            lot?.Id, lot?.BatchNumber, lot?.ExpiryDate);
        var movement = StockMovement.CreateTransferIn(
            tenantId, destination, itemId, quantity, uomId, quantityInBase, cost,
            userId, number, "Transfer", transferId,
            destinationLotId,
            destinationLot?.BatchNumber ?? lot?.BatchNumber,
            destinationLot?.ExpiryDate ?? lot?.ExpiryDate);

        // The caller-minted id replaces whatever the factory assigned. Lots created with that id
        // as their source must match this movement.
        movement.Id = inId;

        yield return movement;
    }

    /// <summary>The oversell a transfer refuses, shaped the way the command reports it.</summary>
    private static DomainException Short(InventoryItem item, StoreRef store, decimal current, decimal deduction) =>
        new(
            "INSUFFICIENT_STOCK",
            $"Insufficient stock. Current: {current}, deduction: {deduction}.")
        {
            Details = new
            {
                current,
                deduction,
                itemNameAr = item.NameAr,
                itemNameEn = item.NameEn,
                storeId = store.StoreId,
            },
        };

    /// The move of one transfer line inside a balanced command's transaction.
    /// <param name="SingleLot">The lot a single-lot transfer travelled from, so
    /// its effect is its own lot and no other; null for serial or multi-slice.</param>
    public sealed record LineMove(
        List<StockMovement> Movements, decimal Value, BatchStock? SingleLot);
}
