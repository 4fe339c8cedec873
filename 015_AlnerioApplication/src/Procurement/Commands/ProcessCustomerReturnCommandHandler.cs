using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.POS.Commands;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Queries;
using Alnerio.Application.Sales.ReturnTickets;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Inventory side of a return: puts restockable goods back into stock and
/// books the refund.
/// 
/// A restockable return is received back into the return's store, or into the
/// store picked at the counter: onto lots for batch-tracked items, as a single
/// receive at cost otherwise, and a sold serial number becomes available again.
/// A return that is not restockable moves no stock; its money is still refunded.
/// Either way the ticket it came from must be closed.
/// </summary>
public class ProcessCustomerReturnCommandHandler : IRequestHandler<ProcessCustomerReturnCommand, CustomerReturnDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly DailyAvailabilityLedger _availability;
    private readonly TicketStatusFollow _follow;
    private readonly ReceiptSlips _slips;
    private readonly ILogger<ProcessCustomerReturnCommandHandler> _logger;

    public ProcessCustomerReturnCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        DailyAvailabilityLedger availability,
        TicketStatusFollow follow,
        ReceiptSlips slips,
        ILogger<ProcessCustomerReturnCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _availability = availability;
        _follow = follow;
        _slips = slips;
        _logger = logger;
    }

    public async Task<CustomerReturnDto> Handle(ProcessCustomerReturnCommand request, CancellationToken ct)
    {
        // Already enlisted (a caller is holding its own unit of work): nothing can
        // be retried, because the transaction that failed is not this one.
        if (_db.Database.CurrentTransaction is not null)
            return await AttemptAsync(request, new AvailabilityPending(), ct);

        // The pending queue is reset for EVERY attempt, not once at the top.
        // Otherwise what a failed attempt queued would be published again along
        // with what the winning attempt queued.
        var pending = new AvailabilityPending();

        var result = await DailyAvailabilityRetry.RunAsync(_db, _logger, async () =>
        {
            pending = new AvailabilityPending();

            // Bring the daily availability of the returned product up to date
            // before the attempt moves it.
            var line = await _db.CustomerReturns.AsNoTracking()
                .Where(x => x.Id == request.ReturnId && x.TenantId == _tenant.TenantId && x.IsRestockable)
                .Join(_db.OrderLines.AsNoTracking().Where(o => o.DailyDrawn != null),
                    x => x.OrderLineId, o => o.Id, (x, o) => new { x.BranchId, o.ProductId })
                .FirstOrDefaultAsync(ct);
            if (line is not null)
                await _availability.EnsureCurrentAsync(line.BranchId, [line.ProductId], ct);

            return await AttemptAsync(request, pending, ct);
        });

        // Only after the whole thing committed. A return that rolls back publishes
        // nothing.
        await _availability.PublishAsync(pending, ct);
        return result;
    }

    private async Task<CustomerReturnDto> AttemptAsync(
        ProcessCustomerReturnCommand request, AvailabilityPending pending, CancellationToken ct)
    {
        _logger.LogInformation("Processing customer return {ReturnId}", request.ReturnId);

        FollowOutcome? follow = null;
        Guid? refundTenderId = null;

        // Loaded tracked: MoveToStore, MarkProcessed and the serial number change go out with the
        // SaveChangesAsync below, inside the transaction.
        var r = await _db.CustomerReturns.FirstOrDefaultAsync(x => x.Id == request.ReturnId
            && x.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(CustomerReturn), request.ReturnId);
        if (r.Status != "Approved")
            throw new DomainException("RETURN_NOT_APPROVED", "Only approved returns can be processed.");

        var isRestockable = r.IsRestockable;
        // The tender a return names may have been taken back out by a later void.
        // Re-check here, where the refund is actually issued.
        var (refundMethod, sessionType, tenderOnTicket) = await RefundPlanAsync(r, ct);
        // A refund is booked only for a positive amount that resolved to either a payment method
        // id or a session word. A null or zero amount, or a method that resolved to nothing, skips
        // the drawer lookup, the shift pin and the refund call.
        var refundRequired = r.RefundAmount is > 0 && (refundMethod is not null || sessionType is not null);
        // Only a refund that pays back from a cash tender needs an open shift; an electronic
        // refund can go ahead with no shift.
        var trackCash = tenderOnTicket && refundRequired;

        // A cash refund comes out of the shift's drawer, so one must be open.
        Guid? shiftId = null;
        if (refundRequired)
        {
            var soldAt = await _db.Tickets.AsNoTracking()
                .Where(t => t.Id == r.TicketId).Select(t => t.BranchId).FirstOrDefaultAsync(ct);
            var drawer = await ShiftDrawers.ResolveForMoneyAsync(_db, _tenant, soldAt,
                request.DrawerTerminalId, ct);
            shiftId = drawer.ShiftId;
            if (shiftId is null && trackCash)
                throw new DomainException("RETURN_CASH_REFUND_REQUIRES_SHIFT",
                    "A cash refund comes out of the drawer, so a shift must be open to pay it.");
        }

        // Everything from here to the commit shares one transaction, so the claim, stock, serial
        // and refund writes commit or roll back together. When a caller's transaction is joined,
        // tx can be null and the commit is left to that caller.
        await using var tx = await Inventory.Stores.StoreTransactions.BeginOrJoinAsync(_db, ct);

        if (refundRequired)
            await ShiftPayments.PinOpenShiftAsync(_db, shiftId, ct);

        // Claim the return while it is still Approved. The update writes the
        // status back unchanged, but it takes the row lock: two cashiers racing
        // on the same approved return serialise here, and the second one no
        // longer finds it Approved, so both cannot reach the stock write below.
        var claimed = await _db.CustomerReturns
            .Where(x => x.Id == r.Id && x.TenantId == _tenant.TenantId
                        && x.Status == "Approved")
            .ExecuteUpdateAsync(x => x.SetProperty(c => c.Status, c => c.Status), ct);
        if (claimed == 0)
            throw new DomainException("RETURN_NOT_APPROVED", "Only approved returns can be processed.");

        var movementId = Guid.Empty;

        if (isRestockable)
        {
            // Only a return into the store the branch sells from gives back to the
            // daily availability.
            Guid? sellingStoreId = await StoreDirectory.SellingStoreIdAsync(
                _db, _tenant.TenantId, r.BranchId, ct);
            // A null selling store never matches a real store id, so that branch gives nothing
            // back to the daily availability.
            var movedToSellingStore = sellingStoreId == (request.StoreId ?? r.StoreId);

            if (movedToSellingStore)
            {
                // Only a line that drew from the daily availability gives back:
                // the drawn count drops by what came back, never below zero.
                var order = await _db.OrderLines.FirstOrDefaultAsync(o => o.Id == r.OrderLineId
                    && o.DailyDrawn != null, ct);
                if (order is not null)
                {
                    // The drawn count is refreshed first because the line's in-memory value may
                    // lag behind what other returns already gave back.
                    await _availability.RefreshLineAsync(order, r.BranchId, ct);

                    if (order.DailyDrawn is not null)
                        await _availability.MoveAsync(order, r.BranchId,
                            Math.Max(0m, order.DailyDrawn.Value - r.QuantityReturned), false, pending, ct);
                }
            }
        }

        if (isRestockable)
        {
            var item = await _db.InventoryItems.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == r.InventoryItemId && i.TenantId == _tenant.TenantId, ct)
                ?? throw new NotFoundException(nameof(InventoryItem), r.InventoryItemId);

            StoreRef target;
            // Picking the store already on the return counts as no override and takes the else
            // path.
            if (request.StoreId is { } chosen && chosen != r.StoreId)
            {
                // A store picked at the counter overrides the one on the return.
                target = await StoreDirectory.ResolveForWriteAsync(_db, _tenant.TenantId, r.BranchId, chosen, ct);
                r.MoveToStore(target);
            }
            else
            {
                target = StoreRef.Of(r);

                // The store must exist BEFORE anything reads its balance: an unknown
                // store is NotFound, never read as zero.
                await StoreDirectory.LockExistingAsync(_db, _tenant.TenantId, target, ct);
            }

            // Runs after the store is resolved or locked, so a missing store fails as NotFound
            // rather than creating stock in it.
            var stock = await BatchLedger.GetOrCreateStockAsync(_db, _tenant.TenantId, target,
                r.InventoryItemId, ct);

            // The ticket the goods came from must be closed.
            await ClaimClosedTicketAsync(r.TicketId, ct);

            // The returned quantity is converted to base units here; the same base-unit figure
            // feeds the movement, the stock adjustment and the lots.
            var quantity = await ReturnBaseUnits.QuantityAsync(_db, r, ct);

            if (BatchLedger.KeepsBatches(item))
            {
                // A batch-tracked item goes back onto lots.
                var movements = await ReturnRestock.ToLotsAsync(_db, _tenant.TenantId, _tenant.UserId,
                    r, item, stock, target, quantity, _logger, ct);
                // With several lots touched, only the first movement's id is recorded on the
                // return. This reads movements[0], so it relies on at least one movement coming
                // back.
                movementId = movements[0].Id;
            }
            else
            {
                // Otherwise one receive at the stock's current cost.
                var movement = StockMovement.CreateReceive(
                    _tenant.TenantId, target, r.InventoryItemId,
                    quantity, item.BaseUomId, quantity,
                    stock.CostPrice, _tenant.UserId, r.OriginalBatchNumber,
                    referenceType: "CustomerReturn", referenceId: r.Id);
                _db.StockMovements.Add(movement);
                movementId = movement.Id;
            }

            // Stock on hand rises by the same base quantity whichever path recorded the movement.
            stock.AdjustQuantity(quantity);

            if (item.TrackingMode == "Serial" && !string.IsNullOrWhiteSpace(r.OriginalSerialNumber))
            {
                var serial = await _db.SerialNumbers.FirstOrDefaultAsync(s =>
                    s.TenantId == _tenant.TenantId &&
                    s.InventoryItemId == r.InventoryItemId &&
                    s.SerialNumber == r.OriginalSerialNumber, ct);
                // Only a serial still marked Sold becomes available again; a serial in any other
                // state, or one not found, is left alone.
                if (serial is not null && serial.Status == "Sold")
                    serial.MarkAvailable(target);
            }
        }
        else
        {
            // No stock moves, but the ticket the return came from must still be
            // closed.
            await ClaimClosedTicketAsync(r.TicketId, ct);
        }

        // A non-restockable return is marked processed with Guid.Empty as its movement id.
        r.MarkProcessed(_tenant.UserId, movementId);

        if (refundRequired)
        {
            // Free-text notes take precedence over the reason code; the reason code is used only
            // when the notes are empty or whitespace.
            var detail = string.IsNullOrWhiteSpace(r.Notes) ? r.ReasonCode : r.Notes;
            var refundOutcome = await TicketRefunds.RefundAsync(_db, _tenant, r.TicketId,
                r.RefundAmount!.Value, detail, refundMethod, sessionType == "Split" ? null : sessionType, ct, _follow,
                drawerTerminalId: request.DrawerTerminalId, isRecognisedReturn: true);
            follow = refundOutcome.Follow;
            // Only the first refund tender is passed on to the receipt slip.
            refundTenderId = refundOutcome.Refunds.Count > 0 ? refundOutcome.Refunds[0].Id : null;
        }

        await _db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);

        // Only once the whole process has committed.
        await _follow.AfterCommitAsync(follow, _tenant.TerminalId, ct);
        await _slips.AfterReturnAsync(r.Id, r.TicketId, r.BranchId, refundTenderId, ct);

        _logger.LogInformation(
            "Customer return {ReturnId} processed. StockMovement: {MovementId}",
            r.Id, movementId);

        // The lookups below read after commit only to fill display names; each is null-tolerant
        // and falls back to 0, an empty string or "EA".
        var ticketId = r.TicketId;
        var ticketNumbers = await _db.Tickets.AsNoTracking()
            .Where(t => t.Id == ticketId)
            .Select(t => new { t.TicketNumber, t.DisplayNumber })
            .FirstOrDefaultAsync(ct);
        var orderLineId = r.OrderLineId;
        var lineNames = await _db.OrderLines.AsNoTracking()
            .Where(l => l.Id == orderLineId)
            .Select(l => new { l.ProductNameAr, l.ProductNameEn, l.UnitCode })
            .FirstOrDefaultAsync(ct);
        var itemId = r.InventoryItemId;
        var itemNames = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.Id == itemId)
            .Select(i => new { i.NameAr, i.NameEn })
            .FirstOrDefaultAsync(ct);
        var storeId = r.StoreId;
        var storeName = await _db.Stores.AsNoTracking()
            .Where(s => s.Id == storeId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct);
        var refundTenders = await ReturnCashRefund.MethodNamesAsync(_db, [r.RefundMethod], ct);
        // A null refund method gives the default tuple, so both tender names come out null.
        var refundTender = r.RefundMethod is { } method ? refundTenders.GetValueOrDefault(method) : default;
        return new CustomerReturnDto(
            r.Id, r.TicketId,
            ticketNumbers?.TicketNumber ?? 0, ticketNumbers?.DisplayNumber ?? string.Empty,
            r.OrderLineId, r.InventoryItemId, itemNames?.NameAr, itemNames?.NameEn,
            r.BranchId,
            r.QuantityReturned, r.ReasonCode, r.Notes, r.Status,
            r.IsRestockable, r.OriginalSerialNumber, r.OriginalBatchNumber,
            r.CreatedAt, r.ProcessedAt,
            r.RefundMethod, r.RefundAmount, r.RmaRequestId,
            lineNames?.ProductNameAr, lineNames?.ProductNameEn,
            r.StoreId, storeName ?? string.Empty,
            refundTender.Ar, refundTender.En,
            lineNames?.UnitCode ?? "EA");
    }

    /// <summary>
    /// What refunding this return means in money. Returns the picked payment
    /// method (an <see cref="Alnerio.Domain.Settings.Entities.PaymentMethod"/> id),
    /// the session word (Cash / Split / Electronic) when the return names one of
    /// those words instead, and whether the refund is paid back out of a cash
    /// tender.
    /// </summary>
    /// <remarks>
    /// The tender is checked against the SALE, not against the return. A return
    /// labelled with a legacy electronic name whose sale has no electronic tender
    /// left to cover it only logs the decision and books nothing.
    /// </remarks>
    private async Task<(string? Method, string? SessionType, bool TenderOnTicket)> RefundPlanAsync(
        CustomerReturn r, CancellationToken ct)
    {
        var method = r.RefundMethod?.Trim();
        if (string.IsNullOrEmpty(method)) return (null, null, false);

        // A method that parses as a Guid is a payment method id. Its tender type decides cash;
        // when the method is no longer in settings, the sale's own cash payments under that id
        // decide instead.
        if (Guid.TryParse(method, out var id))
        {
            var type = await _db.PaymentMethods.AsNoTracking()
                .Where(m => m.Id == id).Select(m => (PaymentType?)m.TenderType).FirstOrDefaultAsync(ct);
            var tendered = type == PaymentType.Cash
                           || (type is null && await _db.Payments.AsNoTracking().AnyAsync(p =>
                                   p.TicketId == r.TicketId && p.PaymentMethodId == method
                                   && p.PaymentType == "Cash", ct));
            return (method, null, tendered);
        }

        // The method was trimmed once above. "Cash" is compared ignoring case,
        // "Split" exactly.
        if (string.Equals(method, "Cash", StringComparison.OrdinalIgnoreCase))
            return (null, "Cash", true);
        if (string.Equals(method, "Split", StringComparison.Ordinal))
        {
            var withElectronic = await ReturnCashRefund.TendersAsync(_db, _tenant.TenantId, r.TicketId, ct);
            var electronicMoney = withElectronic.Where(t => !string.Equals(t.TenderType, "Cash", StringComparison.OrdinalIgnoreCase))
                .Sum(t => t.Available);
            // Split touches cash only when the refund exceeds what the electronic tenders still
            // hold. Example: refunding 80 against 50 of electronic tenders gives true.
            return (null, "Split", (r.RefundAmount ?? 0m) > electronicMoney);
        }
        // A return approved BEFORE the settings named the tenders carries the
        // session vocabulary. Treat it as what it meant, ignoring case.
        if (ReturnCashRefund.LegacyElectronicNames.Contains(method, StringComparer.OrdinalIgnoreCase))
        {
            var electronic = await ReturnCashRefund.TendersAsync(_db, _tenant.TenantId, r.TicketId, ct);
            var electronicMoney = electronic
                .Where(t => string.Equals(t.TenderType, "Electronic", StringComparison.OrdinalIgnoreCase))
                .Sum(t => t.Available);
            // The whole refund must fit in the electronic tenders still available, otherwise
            // nothing is booked. A null amount also books nothing.
            if (r.RefundAmount is { } legacyAmount && legacyAmount <= electronicMoney)
                return (null, "Electronic", false);

            _logger.LogWarning("Customer return {ReturnId} is labelled {Method} but the sale has no electronic tender to refund; nothing booked",
                r.Id, method);
            return (null, null, false);
        }
        // An unrecognised method word books no refund; the return is still processed.
        return (null, null, false);
    }

    // The ticket must be closed. The update writes the state back unchanged, so
    // it both checks that and takes the ticket row's lock: two returns on the
    // same ticket serialise here.
    private async Task ClaimClosedTicketAsync(Guid ticketId, CancellationToken ct)
    {
        var claimed = await _db.Tickets
            .Where(t => t.Id == ticketId && t.State == "Closed")
            .ExecuteUpdateAsync(t => t.SetProperty(x => x.State, x => x.State), ct);

        if (claimed == 0)
        {
            // 0 rows: missing ticket, or a ticket that is not closed. Let the
            // eligibility check name the state first.
            var state = await _db.Tickets.AsNoTracking()
                .Where(t => t.Id == ticketId)
                .Select(t => t.State).FirstOrDefaultAsync(ct);
            // Called to throw a specific error for a missing or non-returnable state; the closing
            // throw covers any state it lets through.
            ReturnTicketEligibility.EnsureReturnable(state);
            throw new DomainException("RETURN_TICKET_NOT_CLOSED", "This order has not been closed yet. Correct the line on the ticket and refund the difference.");
        }
    }
}
