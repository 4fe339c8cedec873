using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// One opening balance booked into a store: a receive movement marked as opening stock, the
/// store's stock row (created when the store has none yet, else raised and re-averaged), and,
/// for an item that keeps batches, the lot the quantity lands in. Nothing is added to the
/// context here; the caller adds what comes back.
/// </summary>
/// <remarks>Used by the setup import (Import/SetupImportWriter) and the opening-stock command
/// (Inventory/Commands/SetOpeningStockCommandHandler.cs).</remarks>
public static class OpeningStockBooking
{
    /// <summary>What the booking made: a new stock row (null when an existing one was raised),
    /// the movement, and a new lot (null for an item that keeps none).</summary>
    public sealed record Booked(BranchStock? NewStock, StockMovement Movement, BatchStock? NewBatch);

    public static Booked Book(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal baseQuantity,
        decimal baseCost,
        Guid baseUomId,
        Guid userId,
        BranchStock? existing,
        bool keepsBatches)
    {
        var movementId = Guid.NewGuid();
        var cost = Math.Max(0, baseCost);

        // A batch-kept item receives its opening into a lot of its own, named by the movement.
        var batch = keepsBatches && baseQuantity > 0
            ? BatchLedger.CreateAdjustmentBatch(tenantId, inventoryItemId, store, movementId, baseQuantity, cost)
            : null;

        var movement = StockMovement.CreateReceive(
            tenantId, store, inventoryItemId, baseQuantity, baseUomId, baseQuantity, cost, userId,
            batchNumber: batch?.BatchNumber, batchStockId: batch?.Id, id: movementId,
            reasonCode: MovementReasonCodes.OpeningStock);

        if (existing is null)
        {
            return new Booked(BranchStock.Create(tenantId, store, inventoryItemId, baseQuantity, cost), movement, batch);
        }

        // The store's average cost blends what it held with what opens: 4 at 10 and 6 at 5 come
        // to 7. A store holding nothing (or less) takes the opening cost as it stands.
        var before = existing.CurrentStock;
        // A store below zero repays the deficit out of the new lot, as a receipt does.
        if (batch is not null) BatchLedger.SettleDeficit(batch, before, baseQuantity);
        var after = before + baseQuantity;
        existing.SetCostPrice(before > 0 && after > 0
            ? Math.Round((before * existing.CostPrice + baseQuantity * cost) / after, 4, MidpointRounding.AwayFromZero)
            : cost);
        existing.AdjustQuantity(baseQuantity);
        return new Booked(null, movement, batch);
    }
}
