/*
 * Receives stock for one inventory item into a branch store, and records the receipt as stock
 * movements while updating the store's quantity and average cost. The item is loaded first. Then,
 * inside a transaction that is begun or joined, the handler resolves the store, gets or creates
 * the stock row and loads the chosen and base units. It checks the request against the item's
 * tracking mode. Serial-tracked items take their own path: one movement per serial plus a serial
 * record for each. All other items get a single movement, with lot handling for Batch items and an
 * auto-numbered lot for Basic items costed by FIFO or FEFO. Work is saved before the commit, and
 * any transaction object returned is always disposed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Handler for receiving stock into branch inventory. Manages transaction, calculates weighted average cost,
/// and creates InventoryMovement record.
/// </summary>
public class ReceiveStockCommandHandler : IRequestHandler<ReceiveStockCommand, StockMovementDto>
{
    /// <summary>
    /// The tenant service supplies the TenantId that scopes every query here and the UserId stamped
    /// on each movement.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ReceiveStockCommandHandler> _logger;

    public ReceiveStockCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ReceiveStockCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Validation failures throw NotFoundException or DomainException before anything is saved, so
    /// a failed request changes no stock.
    /// </summary>
    public async Task<StockMovementDto> Handle(ReceiveStockCommand request, CancellationToken ct)
    {
        // Ensure expiry date is UTC if provided
        if (request.ExpiryDate.HasValue && request.ExpiryDate.Value.Kind == DateTimeKind.Unspecified)
            request = request with { ExpiryDate = DateTime.SpecifyKind(request.ExpiryDate.Value, DateTimeKind.Utc) };

        // An Unspecified expiry is only relabelled as UTC, with its clock value unchanged; a Local
        // expiry is left as given.
        _logger.LogInformation(
            "Receiving stock for item {ItemId} at branch {BranchId}",
            request.InventoryItemId,
            request.BranchId);

        // 1. Get inventory item and validate it exists
        var item = await _db.InventoryItems
            .AsNoTracking()
            .FirstOrDefaultAsync(
                i => i.Id == request.InventoryItemId && i.TenantId == _tenant.TenantId,
                cancellationToken: ct)
            ?? throw new NotFoundException("InventoryItem", request.InventoryItemId);

        // 2. Begin transaction for atomicity
        var transaction = await StoreTransactions.BeginOrJoinAsync(_db, ct);

        // The item lookup runs before this block, so a missing item throws before any transaction
        // is opened; every later failure reaches the finally, which disposes the uncommitted
        // transaction.
        try
        {
            // 3. Resolve + validate the target store
            var store = await StoreDirectory.ResolveForWriteAsync(
                _db, _tenant.TenantId, request.BranchId, request.StoreId, ct);

            // 4. Get or create BranchStock
            var branchStock = await BatchLedger.GetOrCreateStockAsync(
                _db, _tenant.TenantId, store, request.InventoryItemId, ct);

            // 4. Get the UOMs to calculate conversion factors
            var uom = await _db.UnitsOfMeasurement
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    u => u.Id == request.UomId && u.TenantId == _tenant.TenantId,
                    cancellationToken: ct);

            // Both unit lookups are tenant-scoped, so a unit id from another tenant is reported as
            // not found.
            if (uom == null)
                throw new NotFoundException("UnitOfMeasurement", request.UomId);

            var baseUom = await _db.UnitsOfMeasurement
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    u => u.Id == item.BaseUomId && u.TenantId == _tenant.TenantId,
                    cancellationToken: ct);

            // The base unit comes from the item rather than the request, and all quantities and
            // costs are converted against it.
            if (baseUom == null)
                throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);

            // Validate UOM group match - ensure the selected UOM is from the same group as the base UOM
            InventoryCalculations.ValidateUomGroup(uom.GroupName, baseUom.GroupName);

            // Validate tracking-specific requirements
            if (item.TrackingMode == "Batch")
            {
                // A batch number that is only whitespace counts as missing.
                if (string.IsNullOrWhiteSpace(request.BatchNumber))
                    throw new DomainException("BATCH_NUMBER_REQUIRED", "Batch number is required for batch-tracked items.");
            }
            else if (item.TrackingMode == "Serial")
            {
                // Both a null list and an empty list are rejected, so the serial path below always
                // has at least one serial.
                if (request.SerialNumbers == null || request.SerialNumbers.Count == 0)
                    throw new DomainException("SERIAL_NUMBERS_REQUIRED", "Serial numbers are required for serial-tracked items.");

                // Equal factors make one serial worth exactly one base unit; a twelve-piece unit
                // would otherwise turn one serial into twelve base units.
                if (uom.ConversionFactor != baseUom.ConversionFactor)
                    throw new DomainException("SERIAL_ITEM_REQUIRES_BASE_UNIT", "A serial-tracked item is received one unit per serial: use a unit of one piece.");
            }
            else if (item.TrackingMode == "Basic"
                     && item.CostingMethod == "WeightedAverage")
            {
                // Basic + WeightedAverage operates without batch identity:
                // neither a batch number nor an expiry date applies.
                if (!string.IsNullOrWhiteSpace(request.BatchNumber))
                    throw new DomainException(
                        "BATCH_NOT_ALLOWED",
                        "Batch number is not applicable for basic-tracked items with WeightedAverage costing.");
                // Both rejections share the code BATCH_NOT_ALLOWED. Basic items costed by FIFO or
                // FEFO pass through here, so they may carry an expiry, which lands on their
                // auto-numbered lot.
                if (request.ExpiryDate.HasValue)
                    throw new DomainException(
                        "BATCH_NOT_ALLOWED",
                        "Expiry date is not applicable for basic-tracked items with WeightedAverage costing.");
            }

            // 5+. Per-tracking-mode settlement (Policies/Inventory/03 §7.3)
            if (item.TrackingMode == "Serial")
            {
                // SERIAL-ONLY: each line is an explicit identity, qty 1 at the
                // item's base unit. Identities already on record re-enter the store.
                var serialCount = request.SerialNumbers!.Count;
                // Serials already on record for this item come back keyed by number and re-enter
                // the store; the rest get new records.
                var foundByNumber = await SerialLedger.LoadFoundForReceiveAsync(
                    _db, _tenant.TenantId, item.Id, store, request.SerialNumbers, ct);

                // Because the factors were forced equal above, the base quantity matches the
                // serial count.
                var baseQty = InventoryCalculations.ToBaseQuantity(
                    serialCount, uom.ConversionFactor, baseUom.ConversionFactor);
                var costPerBaseUnit = InventoryCalculations.CostToBaseUnit(
                    request.CostPerUnit, uom.ConversionFactor, baseUom.ConversionFactor);
                // The average uses the stock level from before this receipt, so it must be
                // computed before AdjustQuantity below.
                var serialWac = InventoryCalculations.WeightedAverageCost(
                    branchStock.CurrentStock, branchStock.CostPrice, baseQty, costPerBaseUnit);

                // Guid.Empty marks "not yet set", so the first movement's id is kept; the
                // validated non-empty list ensures it is always replaced.
                Guid firstMovementId = Guid.Empty;
                foreach (var serial in request.SerialNumbers!)
                {
                    // Each serial gets its own movement of quantity 1 at the request's unit cost,
                    // with no batch or expiry, and shares the trimmed reference as its reason.
                    var serialMovement = StockMovement.CreateReceive(
                        _tenant.TenantId,
                        store,
                        item.Id,
                        1m,
                        request.UomId,
                        InventoryCalculations.ToBaseQuantity(1m, uom.ConversionFactor, baseUom.ConversionFactor),
                        costPerUnit: request.CostPerUnit,
                        _tenant.UserId,
                        batchNumber: null,
                        expiryDate: null,
                        batchStockId: null,
                        reason: string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim());
                    // Three serials produce three movements, and the returned DTO carries only the
                    // first one's id.
                    if (firstMovementId == Guid.Empty) firstMovementId = serialMovement.Id;
                    _db.StockMovements.Add(serialMovement);

                    // A serial on record is moved into this store and linked to the new movement,
                    // and its warranty restarts from now.
                    if (foundByNumber.TryGetValue(serial, out var found))
                    {
                        // With WarrantyPeriodMonths of 12 the warranty ends twelve months from
                        // now; with null or zero, null is passed.
                        found.Reenter(
                            store,
                            serialMovement.Id,
                            item.WarrantyPeriodMonths is > 0
                                ? DateTime.UtcNow.AddMonths(item.WarrantyPeriodMonths.Value)
                                : null);
                    }
                    else
                    {
                        // A new serial record is linked to its receiving movement and gets a
                        // warranty expiry only when the item defines a positive period.
                        var record = SerialNumberRecord.Create(
                            _tenant.TenantId,
                            item.Id,
                            store,
                            serial,
                            serialMovement.Id);
                        if (item.WarrantyPeriodMonths is > 0)
                            record.WarrantyExpiryDate = DateTime.UtcNow.AddMonths(item.WarrantyPeriodMonths.Value);
                        // Records are only added here; the single save below writes them with the
                        // movements and the stock change.
                        _db.SerialNumbers.Add(record);
                    }
                }

                // The stock grows by the whole serial batch at once, and the cost is then replaced
                // with the average computed from the earlier level.
                branchStock.AdjustQuantity(baseQty);
                branchStock.SetCostPrice(serialWac);

                // Saving comes before the commit, so the commit includes these changes.
                await _db.SaveChangesAsync(ct);
                if (transaction is not null)
                    await transaction.CommitAsync(ct);

                _logger.LogInformation(
                    "Serial stock received: {Count} serials of item {ItemId} at store {StoreId}",
                    serialCount, request.InventoryItemId, store.StoreId);

                // The DTO reports the serial count as quantity and stamps the current UTC time,
                // not a movement timestamp.
                return new StockMovementDto(
                    firstMovementId,
                    item.Id,
                    item.NameAr,
                    request.BranchId,
                    "Receive",
                    serialCount,
                    uom.Name,
                    baseQty,
                    request.CostPerUnit,
                    Reason: null,
                    _tenant.UserId,
                    DateTime.UtcNow,
                    BatchNumber: null,
                    ExpiryDate: null);
            }

            // 5-7. Calculate quantities and average cost
            var newQuantity = InventoryCalculations.ToBaseQuantity(
                request.Quantity,
                uom.ConversionFactor,
                baseUom.ConversionFactor);

            // The request's per-unit cost is restated per base unit so it matches how branch stock
            // holds CostPrice.
            var newCostPerBaseUnit = InventoryCalculations.CostToBaseUnit(
                request.CostPerUnit,
                uom.ConversionFactor,
                baseUom.ConversionFactor);

            // As in the serial path, this reads the stock row before it is adjusted; moving it
            // below AdjustQuantity would count the incoming quantity twice.
            var newAverageCost = InventoryCalculations.WeightedAverageCost(
                branchStock.CurrentStock,
                branchStock.CostPrice,
                newQuantity,
                newCostPerBaseUnit);

            // Resolve optional batch for batch-tracked items (find by branch+item+number)
            BatchStock? targetBatch = null;
            // The lot is looked up by store, item and batch number, and may be null when this
            // batch has not been seen before.
            if (item.TrackingMode == "Batch")
            {
                targetBatch = await BatchLedger.FindLotAsync(
                    _db, _tenant.TenantId, store,
                    item.Id, request.BatchNumber, ct);
            }

            // For a new lot the movement's batch stock id stays null; quantity and cost are stored
            // as given, with the base quantity alongside.
            var stockMovement = StockMovement.CreateReceive(
                _tenant.TenantId,
                store,
                request.InventoryItemId,
                quantity: request.Quantity,
                uomId: request.UomId,
                quantityInBaseUnit: newQuantity,
                costPerUnit: request.CostPerUnit,
                createdByUserId: _tenant.UserId,
                batchNumber: request.BatchNumber,
                expiryDate: request.ExpiryDate,
                batchStockId: targetBatch?.Id,
                reason: string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim());

            // The movement is added before the lot work because both lot paths use its Id as the
            // receiving movement.
            _db.StockMovements.Add(stockMovement);

            // Find-or-create batch semantics for batch-tracked items.
            if (item.TrackingMode == "Batch")
            {
                // The lot helper gets the possibly null lot together with the pre-receipt stock
                // level.
                BatchLedger.ReceiveIntoLot(
                    _db, targetBatch, _tenant.TenantId, item.Id, store,
                    request.BatchNumber, request.ExpiryDate, stockMovement.Id,
                    newQuantity, newCostPerBaseUnit, branchStock.CurrentStock);
            }

            // Basic + FIFO/FEFO: maintain the implicit per-movement ("virtual")
            // batch (Policies/Inventory/03 §7.3.2). The lot carries
            // batch_number = AUTO-{movement id}, valuation cost and expiry.
            if (item.TrackingMode == "Basic"
                && item.CostingMethod is "FIFO" or "FEFO")
            {
                // Each receipt opens its own lot named AUTO- followed by the movement id as 32 hex
                // digits without hyphens, valued at the base-unit cost.
                var virtualBatch = BatchStock.Create(
                    _tenant.TenantId,
                    item.Id,
                    store,
                    $"AUTO-{stockMovement.Id:N}",
                    request.ExpiryDate,
                    receivedMovementId: stockMovement.Id,
                    initialQuantity: newQuantity,
                    costPerUnit: newCostPerBaseUnit);
                // The pre-receipt stock level is passed here, so this call must stay ahead of the
                // branch stock adjustment.
                BatchLedger.SettleDeficit(virtualBatch, branchStock.CurrentStock, newQuantity);
                // No lot row is created for Basic items costed by WeightedAverage; they are
                // tracked by quantity and average cost alone.
                _db.BatchStocks.Add(virtualBatch);
            }

            // 8. Update or create BranchStock
            branchStock.AdjustQuantity(newQuantity);
            // The average replaces CostPrice outright; every lot keeps its own cost separately.
            branchStock.SetCostPrice(newAverageCost);

            // One save writes the movement, any lot changes and the stock update together.
            await _db.SaveChangesAsync(ct);

            // 9. Commit transaction
            if (transaction is not null)
                await transaction.CommitAsync(ct);

            // The log records the quantity in the requested unit rather than in base units.
            _logger.LogInformation(
                "Stock received: {Quantity} {UomName} of item {ItemId} at store {StoreId}",
                request.Quantity,
                uom.Name,
                request.InventoryItemId,
                store.StoreId);

            // 10. Return DTO
            return new StockMovementDto(
                stockMovement.Id,
                stockMovement.InventoryItemId,
                item.NameAr,
                stockMovement.BranchId,
                stockMovement.Type,
                stockMovement.Quantity,
                uom.Name,
                stockMovement.QuantityInBaseUnit,
                stockMovement.CostPerUnit,
                stockMovement.Reason,
                stockMovement.CreatedByUserId,
                stockMovement.CreatedAt,
                stockMovement.BatchNumber,
                stockMovement.ExpiryDate,
                null,
                null,
                null);
        }
        finally
        {
            // A null result from BeginOrJoinAsync means nothing is committed or disposed here.
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }
}
