using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>Applies workshop transitions to an <see cref="RmaRequest"/>.</summary>
/// <remarks>
/// <para>
/// Closing a <e>repaired</e> RMA is the only point where a returned unit goes back on the shelf:
/// it re-lands one whole unit of the part on the <b>chosen store</b>, records a reconciliation
/// movement, and marks the serial Available again. A <e>scrapped</e> close leaves the unit
/// written off, so there is nothing to put back. The <b>approve / start-repair</b> steps
/// deliberately do <b>not</b> touch stock.
/// </para>
/// <para>
/// <b>Which store gets it.</b> A repaired unit rejoins the stock of the RMA's own store unless the
/// operator picked another one, which arrives as <see cref="UpdateRmaStatusCommand.StoreId"/>. It is
/// invalid to send one on any other step or outcome, so the handler rejects that rather than
/// silently ignoring it.
/// </para>
/// <para>
/// <b>Cost.</b> The re-landed unit is valued at the current cost price of the target store's stock
/// row for the item.
/// </para>
/// </remarks>
public class UpdateRmaStatusCommandHandler : IRequestHandler<UpdateRmaStatusCommand, RmaRequestDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateRmaStatusCommandHandler> _logger;

    public UpdateRmaStatusCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateRmaStatusCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<RmaRequestDto> Handle(UpdateRmaStatusCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating RMA {RmaId} with action {Action}", request.RmaId, request.Action);

        var rma = await _db.RmaRequests.FirstOrDefaultAsync(
            r => r.Id == request.RmaId && r.TenantId == _tenant.TenantId, ct);

        if (rma is null)
            throw new DomainException("RMA_NOT_FOUND", "RMA request not found.");

        // The status write, stock row, movement and serial change below must commit together; when
        // a transaction is already open it is joined and left for the outer caller to commit.
        await using var tx = await StoreTransactions.BeginOrJoinAsync(_db, ct);

        // Actions are matched case-insensitively; anything unmatched falls to the unknown-action
        // error.
        var action = request.Action.ToLowerInvariant();

        // The store is only meaningful on the step that actually puts the unit back in stock. A value
        // sent anywhere else means the caller believes a store was chosen when it was not, so it is an
        // error here, not a silently-dropped no-op.
        if (request.StoreId is not null && (action != "close" || rma.Resolution != "Repaired"))
        {
            throw new DomainException(
                "RMA_STORE_ONLY_ON_REPAIRED_CLOSE",
                "A store can only be chosen when closing a repaired RMA — that is the only step that puts the unit back in stock.");
        }

        switch (action)
        {
            case "approve":
                rma.Approve();
                break;
            case "start-repair":
                rma.StartRepair();
                break;
            case "mark-repaired":
                // Missing notes are stored as an empty string rather than null.
                rma.MarkRepaired(request.Notes ?? string.Empty, _tenant.UserId);
                break;
            case "mark-scrapped":
                rma.MarkScrapped(request.Notes ?? string.Empty, _tenant.UserId);
                break;
            case "close":
                // Guard against a concurrent close: the row must still carry the status read here,
                // otherwise another request has already changed it.
                var statusBefore = rma.Status;

                // The no-op update (Status set to itself) is a conditional write: it matches zero
                // rows if another request changed the status since it was read, and taking the row
                // write here serializes concurrent closes.
                var closed = await _db.RmaRequests.Where(
                    r => r.Id == rma.Id && r.TenantId == _tenant.TenantId && r.Status == statusBefore)
                    .ExecuteUpdateAsync(r => r.SetProperty(x => x.Status, x => x.Status), ct);

                if (closed == 0)
                    throw new DomainException("RMA_NOT_COMPLETABLE", "This RMA was closed or changed meanwhile.");

                rma.Close();

                if (rma.Resolution == "Repaired")
                {
                    var serial = await _db.SerialNumbers.FirstOrDefaultAsync(
                        s => s.Id == rma.SerialNumberRecordId && s.TenantId == _tenant.TenantId, ct)
                        ?? throw new NotFoundException(nameof(SerialNumberRecord), rma.SerialNumberRecordId);

                    // Read without tracking because only the base unit id is needed from it.
                    var invItem = await _db.InventoryItems.AsNoTracking().FirstOrDefaultAsync(
                        i => i.Id == rma.InventoryItemId && i.TenantId == _tenant.TenantId, ct)
                        ?? throw new NotFoundException("InventoryItem", rma.InventoryItemId);

                    StoreRef store;
                    // Choosing the RMA's own store explicitly is treated the same as choosing
                    // none, so the RMA is only moved when the store really differs.
                    if (request.StoreId is Guid chosenStoreId && chosenStoreId != rma.StoreId)
                    {
                        store = await StoreDirectory.ResolveForWriteAsync(
                            _db, _tenant.TenantId, rma.BranchId, chosenStoreId, ct);
                        rma.MoveToStore(store);
                    }
                    else
                    {
                        store = StoreRef.Of(rma);
                        // The default store is locked as well, so both branches hold the store
                        // before its stock row is read and adjusted.
                        await StoreDirectory.LockExistingAsync(_db, _tenant.TenantId, store, ct);
                    }

                    var stock = await BatchLedger.GetOrCreateStockAsync(
                        _db, _tenant.TenantId, store, rma.InventoryItemId, ct, null);

                    var uom = await _db.UnitsOfMeasurement.AsNoTracking().FirstOrDefaultAsync(
                        u => u.Id == invItem.BaseUomId && u.TenantId == _tenant.TenantId, ct)
                        ?? throw new NotFoundException("UOM", invItem.BaseUomId);

                    // Exactly one unit at a factor of 1 in the item's base unit, valued at the
                    // target store's current cost price, tagged "Reconciliation" and pointing back
                    // to this RMA.
                    var movement = StockMovement.CreateReversal(
                        _tenant.TenantId, store, rma.InventoryItemId, 1m, uom.Id, 1m, stock.CostPrice,
                        _tenant.UserId, null, "Reconciliation", rma.Id, null, null);

                    _db.StockMovements.Add(movement);
                    // Quantity is raised by the same single unit the movement records, keeping the
                    // ledger and the stock row in step.
                    stock.AdjustQuantity(1m);
                    // The serial is tied to the store that received the unit, which may differ
                    // from where the RMA was opened.
                    serial.MarkAvailable(store);
                }
                break;
            default:
                throw new DomainException("RMA_UNKNOWN_ACTION", $"Unknown RMA action: {request.Action}");
        }

        // Nothing is persisted until here, so any exception above leaves the RMA, stock and serial
        // unchanged.
        await _db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);

        // Re-read after commit only for display names; a missing item yields empty names instead
        // of failing the response.
        var item = await _db.InventoryItems
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == rma.InventoryItemId && i.TenantId == _tenant.TenantId, ct);

        _logger.LogInformation("RMA {RmaId} status updated to {Status}", rma.Id, rma.Status);

        return new RmaRequestDto(
            Id: rma.Id,
            RmaNumber: rma.RmaNumber,
            SerialNumberRecordId: rma.SerialNumberRecordId,
            InventoryItemId: rma.InventoryItemId,
            ItemNameAr: item?.NameAr ?? string.Empty,
            ItemNameEn: item?.NameEn ?? string.Empty,
            SerialNumber: rma.SerialNumber,
            DefectDescription: rma.DefectDescription,
            Status: rma.Status,
            RepairNotes: rma.RepairNotes,
            Resolution: rma.Resolution,
            CustomerReturnId: rma.CustomerReturnId,
            CreatedByUserId: rma.CreatedByUserId,
            CreatedAt: rma.CreatedAt,
            ApprovedAt: rma.ApprovedAt,
            CompletedAt: rma.CompletedAt,
            StoreId: rma.StoreId);
    }
}
