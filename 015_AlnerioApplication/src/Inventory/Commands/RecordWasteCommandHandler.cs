using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Alnerio.Application.Inventory.Stores;
using System.Linq;
namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Handles waste recording — removal of stock due to damage, expiry, etc.
/// <para>
/// Each call produces one <see cref="StockMovement"/> of type <c>"Waste"</c>, or one
/// movement per lot slice when a batch-tracked item is drawn from more than one lot.
/// For serial-tracked items, the given serials are written off against the first movement.
/// </para>
/// <para>
/// Stock balance is reduced by the base-unit quantity.
/// </para>
/// </summary>
public class RecordWasteCommandHandler
    : IRequestHandler<RecordWasteCommand, StockMovementDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<RecordWasteCommandHandler> _logger;

    public RecordWasteCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<RecordWasteCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<StockMovementDto> Handle(
        RecordWasteCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Recording waste for item {ItemId} at branch {BranchId}",
            request.InventoryItemId, request.BranchId);

        // a. Load and validate the inventory item
        var item = await _db.InventoryItems
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == request.InventoryItemId
                                   && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("InventoryItem", request.InventoryItemId);

        // Own a local tx only when the caller isn't already in one (see
        // StoreTransactions.BeginOrJoinAsync).
        await using var movementTx = await StoreTransactions.BeginOrJoinAsync(_db, ct);

        // b. Resolve the target store and its stock balance.
        var storeRef = await StoreDirectory.ResolveForWriteAsync(
            _db, _tenant.TenantId, request.BranchId, request.StoreId, ct);
        // The balance is loaded after the transaction is begun or joined, so the stock check and
        // the adjustment work on the same transactional view.
        var stock = await BatchLedger.GetOrCreateStockAsync(_db, _tenant.TenantId, storeRef, request.InventoryItemId, ct);

        // c. Validate UOM group compatibility
        var fromUom = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == request.UomId
                                   && u.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("UnitOfMeasurement", request.UomId);

        var baseUom = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == item.BaseUomId
                                   && u.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);

        // The group check must come before conversion, since conversion factors are only
        // comparable within one group.
        InventoryCalculations.ValidateUomGroup(fromUom.GroupName, baseUom.GroupName);

        // d. Convert to base UOM quantity
        var quantityInBaseUnit = InventoryCalculations.ToBaseQuantity(
            request.Quantity, fromUom.ConversionFactor, baseUom.ConversionFactor);

        // e. Validate sufficient stock
        StockValidation.EnsureSufficientStock(
            stock.CurrentStock, quantityInBaseUnit, item.AllowNegativeStock);

        // f. For serial tracking, load the serials to write off
        List<SerialNumberRecord> serialsToWriteOff = [];
        if (item.TrackingMode == "Serial")
        {
            // The base-unit quantity is passed along with the requested serials, so the serial
            // lookup sees the converted amount rather than the quantity in the request's unit.
            serialsToWriteOff = await SerialLedger.LoadForRemovalAsync(
                _db, _tenant.TenantId, item.Id, storeRef,
                request.SerialNumbers, quantityInBaseUnit, ct);
        }

        // g. Consume lots for batch-tracked items.
        var allocations = new List<StockMovement>();
        List<BatchLedger.LotSlice> slices = [];
        // Lots are drawn only for batch-keeping items. Otherwise no slices are made and a single
        // unbatched row follows.
        if (BatchLedger.KeepsBatches(item))
        {
            var walked = await BatchLedger.RemoveAsync(
                _db, item, _tenant.TenantId, storeRef, quantityInBaseUnit, stock.CostPrice, ct);
            // Slices are cut to the base quantity so that the rows add up to exactly what the
            // balance is lowered by.
            slices = BatchLedger.Slices(walked.Allocations, quantityInBaseUnit);
        }

        // With more than one lot, each row is written in the base unit, because slice quantities
        // are base-unit amounts. The request's own unit cannot be split across lots.
        if (slices.Count > 1)
        {
            foreach (var slice in slices)
            {
                var lotCost = BatchLedger.SliceCost(item, slice.Batch, stock.CostPrice);
                allocations.Add(StockMovement.CreateWaste(
                    tenantId: _tenant.TenantId,
                    store: storeRef,
                    inventoryItemId: request.InventoryItemId,
                    quantity: slice.Quantity,
                    uomId: item.BaseUomId,
                    quantityInBaseUnit: slice.Quantity,
                    costPerUnit: lotCost,
                    createdByUserId: _tenant.UserId,
                    reason: request.Reason,
                    batchStockId: slice.Batch?.Id,
                    reasonCode: request.ReasonCode,
                    batchNumber: slice.Batch?.BatchNumber,
                    expiryDate: slice.Batch?.ExpiryDate));
            }
        }
        else
        {
            // Covers both a single lot and an item that keeps no batches. In the second case the
            // slices stay empty and the batch is null, so the cost comes from the item and the
            // stock cost price.
            var batch = slices.Count == 1 ? slices[0].Batch : null;
            var lotCost = BatchLedger.SliceCost(item, batch, stock.CostPrice);
            allocations.Add(StockMovement.CreateWaste(
                tenantId: _tenant.TenantId,
                store: storeRef,
                inventoryItemId: request.InventoryItemId,
                quantity: request.Quantity,
                uomId: request.UomId,
                quantityInBaseUnit: quantityInBaseUnit,
                costPerUnit: lotCost,
                createdByUserId: _tenant.UserId,
                reason: request.Reason,
                batchStockId: batch?.Id,
                reasonCode: request.ReasonCode,
                batchNumber: batch?.BatchNumber,
                expiryDate: batch?.ExpiryDate));
        }

        // The first row is the one serials link to and the one whose id the result reports. It
        // always exists because each branch above adds at least one row.
        var movement = allocations[0];
        _db.StockMovements.AddRange(allocations);

        // Mark serials as written off, linking them to the movement id
        foreach (var sn in serialsToWriteOff)
            sn.WriteOff(movement.Id);

        // h. Adjust the stock balance
        stock.AdjustQuantity(-quantityInBaseUnit);

        // Saving happens before the commit so that every row, serial change and balance change
        // goes into the same transaction.
        await _db.SaveChangesAsync(ct);
        // Commit only if the transaction was opened here; the caller's outer
        // tx (if any) is left to them.
        if (movementTx is not null) await movementTx.CommitAsync(ct);

        _logger.LogInformation(
            "Waste recorded: {Quantity} {UomName} of item {ItemId} at branch {BranchId}, store {StoreId}",
            request.Quantity, fromUom.Name, request.InventoryItemId, request.BranchId,
            storeRef.StoreId);

        // Return the first movement, with a cost averaged over all ledger rows
        // written for this call.
        var groupTotalCost = allocations.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit);
        // Guards against dividing by zero when the base quantity is 0, falling back to the first
        // row's cost. For example, slices of 3 units at 2.00 and 2 units at 4.00 give 14 over 5
        // units, an average of 2.80.
        var weightedAvgCost = quantityInBaseUnit > 0 ? groupTotalCost / quantityInBaseUnit : movement.CostPerUnit;

        return new StockMovementDto(
            movement.Id,
            movement.InventoryItemId,
            item.NameAr,
            movement.BranchId,
            movement.Type,
            -request.Quantity,
            fromUom.Name,
            -quantityInBaseUnit,
            allocations.Count == 1 ? movement.CostPerUnit : weightedAvgCost,
            movement.Reason,
            movement.CreatedByUserId,
            movement.CreatedAt,
            allocations.Count == 1 ? movement.BatchNumber : null,
            allocations.Count == 1 ? movement.ExpiryDate : null);
    }
}
