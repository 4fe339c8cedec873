using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Receives (part of) one purchase-order line into the ordering branch's stock.
/// Splitting receipts across several calls keeps a line pending until its ordered
/// quantity is fully received.
///
/// Receiving writes stock, so it runs inside a database transaction and needs an
/// explicit store: the purchase order's own store is resolved for writing, and
/// the receipt is rejected if the order's store changed in the meantime.
///
/// Concurrency: a no-op update of the order's ModifiedAt locks the order row,
/// serializing concurrent receipts of the same order; the order is then re-read
/// under that lock.
/// </summary>
public class ReceivePurchaseOrderLineCommandHandler
    : IRequestHandler<ReceivePurchaseOrderLineCommand, PurchaseOrderDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ReceivePurchaseOrderLineCommandHandler> _logger;

    public ReceivePurchaseOrderLineCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ReceivePurchaseOrderLineCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PurchaseOrderDto> Handle(
        ReceivePurchaseOrderLineCommand request, CancellationToken ct)
    {
        // An expiry date of unspecified kind is taken as UTC.
        var expiryDate = request.ExpiryDate;
        // SpecifyKind relabels the value as UTC without shifting its clock time.
        if (expiryDate is DateTime expiry && expiry.Kind == DateTimeKind.Unspecified)
            expiryDate = DateTime.SpecifyKind(expiry, DateTimeKind.Utc);

        _logger.LogInformation(
            "Receiving PO line {LineId} on PO {PurchaseOrderId}, qty {Qty}",
            request.LineId, request.PurchaseOrderId, request.QuantityReceived);

        // Non-tracking read first: fail fast before any write.
        var po = await LoadAsync(tracked: false, request.PurchaseOrderId, ct);
        EnsureReceivable(po);

        // When a surrounding transaction is already open, this joins it and returns null. Commit
        // is then left to the caller, which is why the commit below runs only for a transaction
        // begun here.
        await using var ownTransaction = await StoreTransactions.BeginOrJoinAsync(_db, ct);

        // Resolve the store first; the re-read below confirms the order still
        // points at it.
        var store = await StoreDirectory.ResolveForWriteAsync(
            _db, _tenant.TenantId, po.BranchId, po.StoreId, ct);

        // Serialize concurrent receipts of the same order by locking its row.
        await _db.PurchaseOrders
            .Where(p => p.Id == request.PurchaseOrderId
                        && p.TenantId == _tenant.TenantId)
            .ExecuteUpdateAsync(p =>
                p.SetProperty(x => x.ModifiedAt, x => x.ModifiedAt), ct);

        // Re-read under the lock to observe the committed state.
        var tracked = await LoadAsync(tracked: true, request.PurchaseOrderId, ct);
        // Status is checked again on the locked copy, because the first check read the order
        // without a lock.
        EnsureReceivable(tracked);
        // The store was resolved from the unlocked read. A different store on the locked copy
        // means the order moved in between.
        if (tracked.StoreId != store.StoreId)
            throw new ConflictException(
                "CONCURRENCY_CONFLICT",
                "This purchase order's store changed while receiving. Reload it and try again.");

        var line = tracked.Lines.FirstOrDefault(l => l.Id == request.LineId)
            ?? throw new NotFoundException(nameof(PurchaseOrderLine), request.LineId);

        // Ownership-scoped lookup: a cross-tenant id reads as absent.
        var item = await _db.InventoryItems
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == line.InventoryItemId
                                      && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(InventoryItem), line.InventoryItemId);

        // Ownership-scoped unit lookup, matching the item lookup above.
        var uom = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == line.UomId
                                      && u.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(UnitOfMeasurement), line.UomId);

        var baseUom = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == item.BaseUomId
                                      && u.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(
                "BaseUnitOfMeasurement", item.BaseUomId);

        InventoryCalculations.ValidateUomGroup(uom.GroupName, baseUom.GroupName);

        // The received quantity and the line's unit cost are in the line's own
        // unit; they are converted to base units where the stock is accounted.
        var quantity = request.QuantityReceived;
        var serialLines = new Dictionary<string, SerialNumberRecord>();
        // Batch items need a batch number before anything is written.
        if (item.TrackingMode == "Batch" &&
            string.IsNullOrWhiteSpace(request.BatchNumber))
            throw new DomainException(
                "BATCH_NUMBER_REQUIRED",
                "Batch number is required for batch-tracked items.");

        if (item.TrackingMode == "Serial")
        {
            // Serial-tracked items are received one unit per named serial;
            // the quantity is derived from the serials.
            if (request.SerialNumbers is null || request.SerialNumbers.Count == 0)
                throw new DomainException(
                    "SERIAL_NUMBERS_REQUIRED",
                    "Serial numbers are required for serial-tracked items.");

            // A serial counts whole units, so the line must be in the base unit.
            if (uom.ConversionFactor != baseUom.ConversionFactor)
                throw new DomainException(
                    "SERIAL_ITEM_REQUIRES_BASE_UNIT",
                    "A serial-tracked item is received one unit per serial: use a unit of one piece.");

            // For serial items the requested quantity is ignored, and each listed serial counts as
            // one unit.
            quantity = request.SerialNumbers.Count;

            serialLines = await SerialLedger.LoadFoundForReceiveAsync(
                _db, _tenant.TenantId, item.Id, store,
                request.SerialNumbers, ct);
        }

        // The line's received quantity must be updated before the order status is recomputed,
        // since the status is derived from the lines.
        line.ReceiveQuantity(quantity);
        tracked.UpdateReceiveStatus();

        var stock = await BatchLedger.GetOrCreateStockAsync(
            _db, _tenant.TenantId, store, item.Id, ct);

        var baseQuantity = InventoryCalculations.ToBaseQuantity(
            quantity, uom.ConversionFactor, baseUom.ConversionFactor);
        var baseCost = InventoryCalculations.CostToBaseUnit(
            line.UnitCost, uom.ConversionFactor, baseUom.ConversionFactor);

        // This must run before stock.AdjustQuantity, because it weighs the stock on hand before
        // the receipt against the incoming quantity. For example, 10 on hand at 5.00 plus 10
        // received at 7.00 gives an average of 6.00.
        var newAverage = InventoryCalculations.WeightedAverageCost(
            stock.CurrentStock, stock.CostPrice, baseQuantity, baseCost);

        if (item.TrackingMode == "Serial")
        {
            // One receive movement of a single unit per serial.
            foreach (var serialNumber in request.SerialNumbers!)
            {
                var serialReceive = StockMovement.CreateReceive(
                    _tenant.TenantId,
                    store,
                    item.Id,
                    1m,
                    line.UomId,
                    InventoryCalculations.ToBaseQuantity(
                        1m, uom.ConversionFactor, baseUom.ConversionFactor),
                    line.UnitCost,
                    _tenant.UserId,
                    null,
                    null,
                    null,
                    "PurchaseOrder",
                    tracked.Id);
                _db.StockMovements.Add(serialReceive);

                // A serial already on record is re-entered instead of creating a second record for
                // the same number.
                if (serialLines.TryGetValue(serialNumber, out var found))
                {
                    // A known serial comes back into stock on its existing record.
                    found.Reenter(
                        store,
                        serialReceive.Id,
                        item.WarrantyPeriodMonths is > 0
                            ? DateTime.UtcNow.AddMonths(item.WarrantyPeriodMonths.Value)
                            : null);
                    // Skipping the new record here keeps a known serial to a single record.
                    continue;
                }

                _db.SerialNumbers.Add(SerialNumberRecord.Create(
                    _tenant.TenantId, item.Id, store,
                    serialNumber, serialReceive.Id));
            }
        }
        else
        {
            // The receipt's own movement, and for batch items the lot it
            // goes into.
            var batch = item.TrackingMode == "Batch"
                ? await BatchLedger.FindLotAsync(
                    _db, _tenant.TenantId, store, item.Id,
                    request.BatchNumber!, ct)
                : null;

            var move = StockMovement.CreateReceive(
                _tenant.TenantId,
                store,
                item.Id,
                quantity,
                line.UomId,
                baseQuantity,
                line.UnitCost,
                _tenant.UserId,
                request.BatchNumber,
                expiryDate,
                batch?.Id,
                "PurchaseOrder",
                tracked.Id);

            _db.StockMovements.Add(move);

            if (item.TrackingMode == "Batch")
            {
                BatchLedger.ReceiveIntoLot(
                    _db, batch, _tenant.TenantId, item.Id, store,
                    request.BatchNumber!, expiryDate,
                    move.Id, baseQuantity, baseCost, stock.CurrentStock);
            }

            if (item.TrackingMode == "Basic" && item.CostingMethod is "FIFO" or "FEFO")
            {
                // A basic item costed FIFO/FEFO gets its own lot per receipt.
                var lot = BatchStock.Create(
                    _tenant.TenantId, item.Id, store,
                    $"AUTO-{move.Id:N}", expiryDate, move.Id,
                    baseQuantity, baseCost);
                // This is given the pre-receipt stock level and the incoming base quantity, before
                // AdjustQuantity adds the receipt.
                BatchLedger.SettleDeficit(lot, stock.CurrentStock, baseQuantity);
                _db.BatchStocks.Add(lot);
            }
        }

        // Quantity and cost are updated only after the average was computed from the old values.
        // Swapping these two steps with the average calculation would count the receipt twice.
        stock.AdjustQuantity(baseQuantity);
        stock.SetCostPrice(newAverage);

        // All tracked changes, including the order line, status, movements, lots and stock, are
        // saved together before the commit.
        await _db.SaveChangesAsync(ct);
        if (ownTransaction is not null) await ownTransaction.CommitAsync(ct);

        _logger.LogInformation(
            "PO line {LineId} received: {Qty} units of item {ItemId}",
            request.LineId, quantity, item.Id);

        // The summary is built from the tracked order after saving, so it reflects this receipt.
        return await BuildDto(tracked, ct);
    }

    private async Task<PurchaseOrder> LoadAsync(
        bool tracked, Guid purchaseOrderId, CancellationToken ct)
    {
        IQueryable<PurchaseOrder> query = _db.PurchaseOrders
            .Include(p => p.Lines);
        // The first read is untracked, so its entity is never saved. Only the tracked re-read
        // carries changes.
        if (!tracked) query = query.AsNoTracking();

        return await query.FirstOrDefaultAsync(p =>
                p.Id == purchaseOrderId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PurchaseOrder), purchaseOrderId);
    }

    private static void EnsureReceivable(PurchaseOrder po)
    {
        // Only a draft is refused as unapproved. Any other status except Closed and Cancelled may
        // be received.
        if (po.Status == "Draft")
            throw new DomainException(
                "PO_NOT_APPROVED", "Purchase order must be approved before receiving.");
        if (po.Status is "Closed" or "Cancelled")
            throw new DomainException(
                "PO_CLOSED_OR_CANCELLED",
                "Cannot receive against a closed or cancelled purchase order.");
    }

    private async Task<PurchaseOrderDto> BuildDto(PurchaseOrder po, CancellationToken ct)
    {
        var supplier = await _db.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == po.SupplierId, ct);

        // Name snapshots, joined per distinct id. Ids not found fall back to
        // null names.
        var itemIds = po.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        var itemNames = await _db.InventoryItems
            .AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn })
            .ToDictionaryAsync(i => i.Id,
                i => (NameAr: i.NameAr, NameEn: i.NameEn), ct);

        var uomIds = po.Lines.Select(l => l.UomId).Distinct().ToList();
        var uomNames = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name })
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        var lines = po.Lines.Select(l =>
        {
            // A missing id leaves the default tuple, so both names come out null.
            itemNames.TryGetValue(l.InventoryItemId, out var names);
            uomNames.TryGetValue(l.UomId, out var uom);
            return new PurchaseOrderLineDto(
                l.Id, l.InventoryItemId, names.NameAr, names.NameEn,
                l.QuantityOrdered, l.QuantityReceived,
                l.UomId, uom,
                l.UnitCost, l.QuantityOrdered * l.UnitCost,
                l.LineNumber, l.Status);
        }).ToList();

        // The order total is the sum of the ordered line totals, whatever has been received so
        // far.
        var totalAmount = lines.Sum(l => l.LineTotal);
        var storeName = await _db.Stores
            .AsNoTracking()
            .Where(s => s.Id == po.StoreId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct) ?? "";

        return new PurchaseOrderDto(
            po.Id, po.PoNumber, po.SupplierId,
            supplier?.NameAr, supplier?.NameEn,
            po.BranchId, po.Status, po.OrderDate, po.ExpectedDeliveryDate,
            po.Notes, totalAmount, po.CreatedAt, lines, po.StoreId, storeName);
    }
}
