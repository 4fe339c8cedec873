/*
 * Applies a tenant's stock adjustment request to one inventory item at one store. The requested
 * quantity is converted to the item's base unit and checked against current stock, and serial- or
 * batch-tracked items draw from or add to their serial and batch ledgers. One or more adjustment
 * movement rows are then written and the delta is applied to the stock record, all inside a
 * transaction that is begun or joined before the first write. The first movement's id serves as
 * the group id for the serial variance records and for the returned DTO.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

public class AdjustStockCommandHandler : IRequestHandler<AdjustStockCommand, StockMovementDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<AdjustStockCommandHandler> _logger;

    public AdjustStockCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<AdjustStockCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<StockMovementDto> Handle(AdjustStockCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Adjusting stock for item {ItemId} at branch {BranchId}", request.InventoryItemId, request.BranchId);

        // The item is read untracked, so it is never saved here. A missing item and one owned by
        // another tenant both raise NotFoundException, and this happens before any transaction is
        // opened.
        var item = await _db.InventoryItems.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == request.InventoryItemId && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(InventoryItem), request.InventoryItemId);

        // Wrap resolve + every mutation + movement INSERT in one tenant transaction so nothing is committed unless all of it succeeds.
        var tx = await StoreTransactions.BeginOrJoinAsync(_db, ct);
        // The finally block disposes only a transaction this call received. An exception before
        // CommitAsync skips the commit, so no partial adjustment is committed here.
        try
        {
            var storeRef = await StoreDirectory.ResolveForWriteAsync(_db, _tenant.TenantId, request.BranchId, request.StoreId, ct);
            var stock = await BatchLedger.GetOrCreateStockAsync(_db, _tenant.TenantId, storeRef, request.InventoryItemId, ct);

            var uom = await _db.UnitsOfMeasurement.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == request.UomId && u.TenantId == _tenant.TenantId, ct)
                ?? throw new NotFoundException(nameof(UnitOfMeasurement), request.UomId);

            var baseUom = await _db.UnitsOfMeasurement.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == item.BaseUomId && u.TenantId == _tenant.TenantId, ct)
                ?? throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);

            InventoryCalculations.ValidateUomGroup(uom.GroupName, baseUom.GroupName);
            // Both units must share a group name before conversion. The sign of the base quantity
            // sets the direction: negative removes stock and positive adds it.
            var adjustmentInBase = InventoryCalculations.ToBaseQuantity(request.Quantity, uom.ConversionFactor, baseUom.ConversionFactor);

            if (adjustmentInBase < 0)
            {
                // The removal is passed as a positive amount. For example, an adjustment of -5
                // against a current stock of 3 checks 5 against 3, and the item's
                // AllowNegativeStock flag decides the outcome.
                StockValidation.EnsureSufficientStock(stock.CurrentStock, -adjustmentInBase, item.AllowNegativeStock);
            }

            List<SerialNumberRecord> movementSerials = new();
            // Serial tracking is detected by an exact match on the string "Serial". An increase
            // must name the serials being restored, and the lambda supplies the exception used
            // when it cannot. A removal loads serials for the positive count.
            if (item.TrackingMode == "Serial")
            {
                movementSerials = adjustmentInBase > 0
                    ? await SerialLedger.LoadForIncreaseAsync(_db, _tenant.TenantId, item.Id, storeRef, request.SerialNumbers, adjustmentInBase,
                        () => new DomainException("SERIAL_ADJUST_INCREASE_NOT_ALLOWED", "A serial-tracked item cannot be adjusted up without naming the written-off units found. Receive new units with their serial numbers instead."), ct)
                    : await SerialLedger.LoadForRemovalAsync(_db, _tenant.TenantId, item.Id, storeRef, request.SerialNumbers, -adjustmentInBase, ct);
            }

            var trackBatches = BatchLedger.KeepsBatches(item);

            decimal costBase = stock.CostPrice;
            var slices = new List<BatchLedger.LotSlice>();
            // For batch-tracked removals, the lots drawn set the cost: cogsBase replaces the
            // stock's cost price, and the slices split the removed quantity across those lots.
            if (trackBatches && adjustmentInBase < 0)
            {
                var (batchAllocations, cogsBase) = await BatchLedger.RemoveAsync(_db, item, _tenant.TenantId, storeRef, -adjustmentInBase, stock.CostPrice, ct);
                costBase = cogsBase;
                slices = BatchLedger.Slices(batchAllocations, -adjustmentInBase);
            }

            // The group id is created before the adjustment batch, because the batch, the movement
            // rows and the serial records all carry it.
            var adjustmentGroupId = Guid.NewGuid();
            BatchStock? adjustmentBatch = null;
            // For batch-tracked increases, a new batch is created at the current cost price.
            // SettleDeficit receives the stock level before the change together with the increase.
            if (trackBatches && adjustmentInBase > 0)
            {
                adjustmentBatch = BatchLedger.CreateAdjustmentBatch(_tenant.TenantId, item.Id, storeRef, adjustmentGroupId, adjustmentInBase, stock.CostPrice);
                BatchLedger.SettleDeficit(adjustmentBatch, stock.CurrentStock, adjustmentInBase);
                _db.BatchStocks.Add(adjustmentBatch);
            }

            // Always one row per batch lot drawn so the trace is complete; a single-lot (or untracked) cost
            // uses the prevailing figure (and its batch, when tracking) so SUM(quantity) always equals the stock delta.
            var movements = new List<StockMovement>();
            // When several lots are drawn, there is one row per lot, in base units with negated
            // quantities and a per-lot cost. Only the first row takes the group id; the others
            // keep the id that CreateAdjustment gives them.
            if (slices.Count > 1)
            {
                foreach (var lot in slices)
                {
                    movements.Add(StockMovement.CreateAdjustment(
                        _tenant.TenantId, storeRef, request.InventoryItemId, -lot.Quantity, item.BaseUomId,
                        -lot.Quantity, BatchLedger.SliceCost(item, lot.Batch, stock.CostPrice), _tenant.UserId, request.Reason,
                        null, null, lot.Batch?.Id, lot.Batch?.BatchNumber, lot.Batch?.ExpiryDate));
                }
                movements[0].Id = adjustmentGroupId;
            }
            else
            {
                // The single row records the request's own quantity and unit along with the base
                // delta. Its batch is the one lot drawn, otherwise the new adjustment batch,
                // otherwise null when batches are not tracked.
                var adjustmentBatchId = slices.Count == 1 ? slices[0].Batch : adjustmentBatch;
                var movement = StockMovement.CreateAdjustment(
                    _tenant.TenantId, storeRef, request.InventoryItemId, request.Quantity,
                    request.UomId, adjustmentInBase, costBase, _tenant.UserId, request.Reason,
                    null, null,
                    adjustmentBatchId?.Id, adjustmentBatchId?.BatchNumber ?? adjustmentBatch?.BatchNumber, adjustmentBatchId?.ExpiryDate);
                movement.Id = adjustmentGroupId;
                movements.Add(movement);
            }

            // The first row holds adjustmentGroupId as its Id in both branches.
            var movementGroupId = movements[0];
            _db.StockMovements.AddRange(movements);

            // A serial count variance is a write-off / return / clinical correction — apply it to the ledger, never to ItemSerial.Status.
            SerialLedger.ApplyCountVariance(movementSerials, adjustmentInBase, movementGroupId.Id);

            // The stock delta is applied after the movements are queued, so a single
            // SaveChangesAsync persists rows, batches, serials and stock together. The commit runs
            // only when this call owns the transaction.
            stock.AdjustQuantity(adjustmentInBase);
            await _db.SaveChangesAsync(ct);
            if (tx is not null)
            {
                await tx.CommitAsync(ct);
            }

            _logger.LogInformation("Stock adjusted: {Quantity} {UomName} for item {ItemId} at branch {BranchId}, store {StoreId}",
                request.Quantity, uom.Name, request.InventoryItemId, request.BranchId, storeRef.StoreId);

            // The DTO reports the requested quantity and unit with the full base delta, but its
            // cost and identifiers come from the first row. Batch number and expiry are null
            // whenever more than one row was written.
            return new StockMovementDto(
                movementGroupId.Id,
                movementGroupId.InventoryItemId,
                item.NameAr,
                movementGroupId.BranchId,
                movementGroupId.Type,
                request.Quantity,
                uom.Name,
                adjustmentInBase,
                movementGroupId.CostPerUnit,
                movementGroupId.Reason,
                movementGroupId.CreatedByUserId,
                movementGroupId.CreatedAt,
                movements.Count == 1 ? movementGroupId.BatchNumber : null,
                movements.Count == 1 ? movementGroupId.ExpiryDate : null, null, null, null);
        }
        finally
        {
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }
    }
}
