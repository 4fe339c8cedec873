using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Pure stock-receipt flow.
/// Records a ledger-only receipt: manages batch stock rows (per-lot balances), records the
/// <see cref="StockMovement"/>, applies the weighted-average cost roll and bumps the branch-level
/// snapshot. No PO knowledge.
/// </summary>
public static class StockReceipt
{
    /// <summary>
    /// Posts a receipt of <paramref name="line"/>.Quantity (stated in the line's UoM) into the
    /// given store's batch ledger, as a StockMovement, updates the
    /// BranchStock snapshot + its cost price (weighted average).
    /// </summary>
    /// <param name="db">Open tenant DbContext; the caller is responsible for committing.</param>
    /// <param name="tenantId">Current tenant.</param>
    /// <param name="userId">Acting user.</param>
    /// <param name="line">The receipt line to post; item, store and UoM identity live here.</param>
    /// <param name="ct">Cancellation token from the caller's handler.</param>
    /// <returns>All stock movements written for this receipt (one per serial when serial-tracked).</returns>
    /// <exception cref="Alnerio.Domain.Common.DomainException">
    /// Thrown with a stable code when batch/serial input is invalid for the item (e.g.
    /// <c>BATCH_NUMBER_REQUIRED</c>, <c>SERIAL_NUMBERS_REQUIRED</c>, <c>SERIAL_ITEM_REQUIRES_BASE_UNIT</c>,
    /// <c>RECEIVE_SERIAL_COUNT_MISMATCH</c>, <c>BATCH_NOT_ALLOWED</c>).
    /// </exception>
    public static async Task<List<StockMovement>> ReceiveAsync(ITenantDbContext db, Guid tenantId,
        Guid userId, StockReceiptLine line, CancellationToken ct)
    {
        var item = line.Item;
        // Receiving in a unit from another group (e.g. litres for a piece item) would make the
        // base conversion meaningless, so it is rejected before anything else.
        InventoryCalculations.ValidateUomGroup(line.Uom.GroupName, line.BaseUom.GroupName);
        // An unspecified-kind expiry is taken as UTC so it is stored consistently; a Local or Utc
        // value passes through unchanged.
        DateTime? expiry = line.ExpiryDate is { } ed && ed.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(ed, DateTimeKind.Utc)
            : line.ExpiryDate;
        // Blank or whitespace batch numbers count as absent, so "  " fails the batch-required
        // check instead of creating a lot with an empty name.
        var batchNumber = string.IsNullOrWhiteSpace(line.BatchNumber) ? null : line.BatchNumber!.Trim();

        // Tracking-mode validation (fail fast, before any writes).
        if (item.TrackingMode == TrackingModes.Batch && batchNumber is null)
            throw new DomainException("BATCH_NUMBER_REQUIRED", "Batch number is required for batch-tracked items.");

        // All tracking checks throw before any row is added, so a rejected line leaves the context
        // unchanged.
        if (item.TrackingMode == TrackingModes.Serial)
        {
            if (line.SerialNumbers is not { Count: > 0 })
                throw new DomainException("SERIAL_NUMBERS_REQUIRED", "Serial numbers are required for serial-tracked items.");
            // Serials identify physical units: the receipt must be one whole base unit per serial.
            if (line.Uom.ConversionFactor != line.BaseUom.ConversionFactor)
                throw new DomainException("SERIAL_ITEM_REQUIRES_BASE_UNIT",
                    "A serial-tracked item is received one unit per serial: use a unit of one piece.");
            // With the unit equal to the base unit, Quantity must be a whole count matching the
            // serials: 3 units need exactly 3 serials.
            if (line.SerialNumbers.Count != line.Quantity)
                throw new DomainException("RECEIVE_SERIAL_COUNT_MISMATCH",
                    $"Receiving {line.Quantity} units needs exactly {line.Quantity} serial numbers; {line.SerialNumbers.Count} were given.")
                    { Details = new { receiveQuantity = line.Quantity, serialCount = line.SerialNumbers.Count } };
        }

        // A basic weighted-average item keeps no lots, so a batch or expiry given here would have
        // nowhere to be recorded.
        if (item.TrackingMode == TrackingModes.Basic && item.CostingMethod == CostingMethods.WeightedAverage
            && (batchNumber is not null || expiry.HasValue))
            throw new DomainException("BATCH_NOT_ALLOWED", "Batch number and expiry date are not applicable for basic-tracked items with WeightedAverage costing.");

        // The snapshot is loaded before the average is computed because the roll needs the stock
        // and cost held prior to this receipt.
        var branchStock = await BatchLedger.GetOrCreateStockAsync(db, tenantId, line.Store, item.Id, ct);

        // Example: 2 boxes of factor 12 into a base of factor 1 gives 24 base units, and a box
        // cost of 60 gives 5 per base unit.
        var quantityInBase = InventoryCalculations.ToBaseQuantity(
            line.Quantity, line.Uom.ConversionFactor, line.BaseUom.ConversionFactor);
        var costPerBase = InventoryCalculations.CostToBaseUnit(
            line.CostPerUnit, line.Uom.ConversionFactor, line.BaseUom.ConversionFactor);

        // Weighted average runs at BRANCH level, based on the value already held across all stores.
        var newAverage = InventoryCalculations.WeightedAverageCost(
            branchStock.CurrentStock, branchStock.CostPrice, quantityInBase, costPerBase);

        var movements = new List<StockMovement>();

        if (item.TrackingMode == TrackingModes.Serial)
        {
            // One ledger movement per serial: physical units are individual, not lot-pooled.
            var found = await SerialLedger.LoadFoundForReceiveAsync(
                db, tenantId, item.Id, line.Store, line.SerialNumbers, ct);
            // Equals 1 base unit, since the base-unit check above forced the two conversion
            // factors to match.
            var unitBaseQty = InventoryCalculations.ToBaseQuantity(1m, line.Uom.ConversionFactor, line.BaseUom.ConversionFactor);
            foreach (var serial in line.SerialNumbers)
            {
                var movement = StockMovement.CreateReceive(tenantId, line.Store, item.Id,
                    quantity: 1m, uomId: line.Uom.Id, quantityInBaseUnit: unitBaseQty, costPerUnit: line.CostPerUnit, userId,
                    referenceType: line.ReferenceType, referenceId: line.ReferenceId, reason: line.Reason, reasonCode: line.ReasonCode);
                db.StockMovements.Add(movement);
                movements.Add(movement);

                // Warranty runs from the receive time, not from the expiry on the line; without a
                // positive warranty period it stays null.
                var expiryDate = item.WarrantyPeriodMonths is > 0
                    ? DateTime.UtcNow.AddMonths((int)item.WarrantyPeriodMonths)
                    : (DateTime?)null;

                // A serial already known for this item is re-entered rather than duplicated, so
                // each serial keeps a single record.
                if (found.TryGetValue(serial, out var existing))
                    existing.Reenter(line.Store, movement.Id, expiryDate);
                else
                {
                    var record = SerialNumberRecord.Create(tenantId, item.Id, line.Store, serial, movement.Id, null);
                    record.WarrantyExpiryDate = expiryDate;
                    db.SerialNumbers.Add(record);
                }
            }
        }
        else
        {
            // Looked up before the movement is built so the movement can point at an existing lot;
            // null means the lot is created by ReceiveIntoLot.
            var batchStock = item.TrackingMode == TrackingModes.Batch
                ? await BatchLedger.FindLotAsync(db, tenantId, line.Store, item.Id, batchNumber!, ct)
                : null;

            var movement = StockMovement.CreateReceive(tenantId, line.Store, item.Id,
                quantity: line.Quantity, uomId: line.Uom.Id, quantityInBaseUnit: quantityInBase,
                costPerUnit: line.CostPerUnit, userId,
                batchNumber: batchNumber, expiryDate: expiry, batchStockId: batchStock?.Id,
                referenceType: line.ReferenceType, referenceId: line.ReferenceId,
                reason: line.Reason, reasonCode: line.ReasonCode);
            db.StockMovements.Add(movement);
            movements.Add(movement);

            if (item.TrackingMode == TrackingModes.Batch)
            {
                // The pre-receipt branch stock is passed so the lot can account for any negative
                // balance this receipt covers.
                BatchLedger.ReceiveIntoLot(db, batchStock, tenantId, item.Id, line.Store, batchNumber!, expiry,
                    movement.Id, quantityInBase, costPerBase, branchStock.CurrentStock);
            }
            else if (item.CostingMethod is CostingMethods.FIFO or CostingMethods.FEFO)
            {
                // A basic item has no real batch: it gets an auto lot per receipt.
                var autoIn = BatchStock.Create(tenantId, item.Id, line.Store,
                    $"AUTO-{movement.Id:N}", expiry, movement.Id, quantityInBase, costPerBase);
                // Stock still reads the pre-receipt value here; if it was negative, part of this
                // lot offsets that deficit.
                BatchLedger.SettleDeficit(autoIn, branchStock.CurrentStock, quantityInBase);
                db.BatchStocks.Add(autoIn);
            }
        }

        // Quantity and cost are updated last, after the lots have used the old stock figure;
        // moving these earlier would skew both the deficit settlement and the average.
        branchStock.AdjustQuantity(quantityInBase);
        branchStock.SetCostPrice(newAverage);

        return movements;
    }

}
