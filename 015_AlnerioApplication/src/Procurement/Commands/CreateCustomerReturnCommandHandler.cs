/*
 * Records a customer's return of part or all of one order line on a ticket, after checking it
 * against what was sold and paid, and answers with a display-ready DTO. The ticket is read first,
 * then the line is row-locked inside a transaction (owned here or joined from the caller), so the
 * quantity and refund checks see a settled set of prior returns. Refund checks run in layers: a
 * cap on what was paid for the units, then a cap per refund route (split, a specific tender id,
 * legacy electronic names, cash). Once the return is saved and any owned transaction committed, an
 * RMA may be opened for serial-tracked items, and the DTO is built from fresh lookups.
 */
using System.Globalization;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Queries;
using Alnerio.Application.Sales.ReturnTickets;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Handles CreateCustomerReturnCommand; every query it issues is filtered by the current tenant's
/// id, so rows of other tenants read as not found.
/// </summary>
public class CreateCustomerReturnCommandHandler
    : IRequestHandler<CreateCustomerReturnCommand, CustomerReturnDto>
{
    /// <summary>
    /// Supplies TenantId for all filters and UserId, which is recorded as the creator of the return
    /// and of any RMA.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<CreateCustomerReturnCommandHandler> _logger;

    public CreateCustomerReturnCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<CreateCustomerReturnCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    /// <summary>
    /// Validation throws before anything is written; the return row is saved and committed before
    /// the optional RMA step, so an RMA failure cannot undo the return.
    /// </summary>
    public async Task<CustomerReturnDto> Handle(
        CreateCustomerReturnCommand request,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating customer return for ticket {TicketId}, line {OrderLineId}",
            request.TicketId, request.OrderLineId);

        // Only the ticket fields needed later are projected; a ticket missing or belonging to
        // another tenant gives the same NotFoundException.
        var ticket = await _db.Tickets.AsNoTracking()
            .Where(t => t.Id == request.TicketId && t.TenantId == _tenant.TenantId)
            .Select(t => new
            {
                t.Id,
                t.TicketNumber,
                DisplayNumber = t.DisplayNumber,
                t.BranchId,
                t.GrandTotal,
                t.State,
            })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);

        // The ticket state is checked before the transaction is opened, so tickets that fail it
        // never take a line lock.
        ReturnTicketEligibility.EnsureReturnable(ticket.State);

        // Lock the line before validating: the no-op UPDATE takes a row lock inside the
        // transaction, so concurrent returns against the same line are checked one after
        // another. 0 rows affected means the line is not on this ticket.
        // Join the caller's transaction if one is already open — BeginTransactionAsync throws
        // InvalidOperationException when a transaction is active. When we own the transaction,
        // a refund/validation failure after the lock rolls everything back.
        await using var ownedTransaction = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // The filter also requires TicketId, so a real line id from a different ticket affects 0
        // rows and is reported as not found.
        var claimed = await _db.OrderLines
            .Where(l =>
                l.Id == request.OrderLineId
                && l.TicketId == request.TicketId
                && l.TenantId == _tenant.TenantId)
            .ExecuteUpdateAsync(
                l => l.SetProperty(x => x.State, x => x.State),
                ct);

        if (claimed == 0)
            throw new NotFoundException("OrderLine", request.OrderLineId);

        // Every line of the ticket is loaded because the refund caps below need the whole ticket's
        // lines to share GrandTotal out among them.
        var allLines = await _db.OrderLines.AsNoTracking()
            .Where(l => l.TicketId == request.TicketId && l.TenantId == _tenant.TenantId)
            .ToListAsync(ct);

        // Picks the requested line out of the full list so the later checks and the DTO use the
        // same loaded copy.
        var orderLine = allLines.FirstOrDefault(l => l.Id == request.OrderLineId)
            ?? throw new NotFoundException("OrderLine", request.OrderLineId);

        // The state is compared with an exact, case-sensitive string.
        if (orderLine.State == "Voided")
            throw new DomainException(
                "RETURN_LINE_VOIDED",
                "This line was voided, so it was never sold and cannot be returned.");

        // The quantity is checked against the line's unit, including how many decimals that unit
        // allows.
        QuantityRules.Validate(
            request.QuantityReturned, orderLine.UnitCode, SaleUnits.MaxDecimalsOf(orderLine.UnitCode));

        // Rejected returns are left out, so their quantity and refund become available again;
        // every other status counts against the line.
        var priorReturns = await _db.CustomerReturns.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId
                        && r.OrderLineId == request.OrderLineId
                        && r.Status != "Rejected")
            .Select(r => new { r.QuantityReturned, r.RefundAmount })
            .ToListAsync(ct);

        // Example: ordered 5, prior returns of 1 and 2 give 3 already returned; a request of 3
        // makes 6 > 5 and throws, a request of 2 makes exactly 5 and passes.
        var alreadyReturned = priorReturns.Sum(r => r.QuantityReturned);
        if (alreadyReturned + request.QuantityReturned > orderLine.Quantity)
            throw new DomainException(
                "RETURN_QUANTITY_EXCEEDS_ORDERED",
                $"Return quantity exceeds remaining order line quantity. Ordered: {orderLine.Quantity}, Already returned: {alreadyReturned}.");

        // With no RefundAmount, this check and every per-method check below are skipped, since
        // each one requires a value.
        if (request.RefundAmount is { } refundAmount)
        {
            // When this return brings the line to its full quantity (3 returned + 2 requested >= 5
            // ordered), the cap comes from RemainderMax, which is given the prior refunds;
            // otherwise it is the paid-per-unit amount scaled by the requested quantity.
            var refundableAmount = alreadyReturned + request.QuantityReturned >= orderLine.Quantity
                ? ReturnRefundAmount.RemainderMax(
                    allLines,
                    ticket.GrandTotal,
                    orderLine,
                    priorReturns.Select(r => (r.QuantityReturned, r.RefundAmount)))
                : ReturnRefundAmount.MaxRefund(
                    ReturnRefundAmount.PaidPerUnit(allLines, ticket.GrandTotal, orderLine),
                    request.QuantityReturned);

            // A refund equal to the cap is allowed; only a larger one is rejected.
            if (refundAmount > refundableAmount)
            {
                throw new DomainException(
                    "RETURN_REFUND_EXCEEDS_PAID",
                    $"Refund amount ({refundAmount}) exceeds what was paid for the returned units ({refundableAmount}).")
                {
                    Details = new { RefundAmount = refundAmount, MaxRefundable = refundableAmount },
                };
            }
        }

        // `Split` refund spread over the sale's tenders: the total cannot exceed what all of
        // them together can still refund.
        if (string.Equals(request.RefundMethod, "Split", StringComparison.Ordinal)
            && request.RefundAmount is { } splitTotal && splitTotal > 0)
        {
            // "Split" is matched case-sensitively, unlike "Cash" below, and the cap is the sum of
            // what every tender can still refund.
            var tenders = await ReturnCashRefund.TendersAsync(_db, _tenant.TenantId, ticket.Id, ct);
            var maxRefund = tenders.Sum(t => t.Available);
            if (splitTotal > maxRefund)
            {
                throw new DomainException(
                    "RETURN_REFUND_EXCEEDS_TENDER",
                    $"A refund of {splitTotal} is more than this sale's tenders can still refund ({maxRefund}).")
                {
                    Details = new { RefundAmount = splitTotal, MaximumRefund = maxRefund },
                };
            }
        }

        // Refund to a specific payment method, named by its id: it must be a tender that paid
        // for this sale, and the refund cannot exceed what that tender can still refund.
        var methodId = request.RefundMethod;
        // A RefundMethod that parses as a Guid is treated as a payment method id; when it does
        // not, or the amount is null or not positive, control falls to the legacy-name branch.
        if (methodId is not null && Guid.TryParse(methodId, out _)
            && request.RefundAmount is { } electronicRefund && electronicRefund > 0)
        {
            var tenders = await ReturnCashRefund.TendersAsync(_db, _tenant.TenantId, ticket.Id, ct);
            // Ids are compared case-insensitively, so the GUID's letter case in the request does
            // not matter.
            var tender = tenders.FirstOrDefault(t =>
                string.Equals(t.PaymentMethodId, methodId, StringComparison.OrdinalIgnoreCase))
                ?? throw new DomainException(
                    "REFUND_TENDER_NOT_ON_TICKET",
                    "That payment method did not pay for this ticket, so nothing can be refunded to it.");

            if (electronicRefund > tender.Available)
            {
                throw new DomainException(
                    "RETURN_REFUND_EXCEEDS_TENDER",
                    $"A refund of {electronicRefund} is more than {tender.Name} can still refund on this sale ({tender.Available}).")
                {
                    Details = new { RefundAmount = electronicRefund, MaximumRefund = tender.Available },
                };
            }
        }
        else
        {
            // A legacy generic electronic method is sent by name: the sale must have electronic
            // tenders, and the refund cannot exceed what they can still refund together.
            var electronicMethodNames = request.RefundMethod;
            // Legacy names are trimmed and matched case-insensitively, and the cap is the combined
            // availability of all tenders whose type is "Electronic".
            if (electronicMethodNames is not null
                && ReturnCashRefund.LegacyElectronicNames.Contains(electronicMethodNames.Trim(), StringComparer.OrdinalIgnoreCase)
                && request.RefundAmount is { } plainRefund && plainRefund > 0)
            {
                var tenders = await ReturnCashRefund.TendersAsync(_db, _tenant.TenantId, ticket.Id, ct);
                var electronicTenders = tenders
                    .Where(t => string.Equals(
                        t.TenderType,
                        "Electronic",
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // A sale with no electronic tenders gets the same error code as an unknown tender
                // id.
                if (electronicTenders.Count == 0)
                    throw new DomainException(
                        "REFUND_TENDER_NOT_ON_TICKET",
                        "That payment method did not pay for this ticket, so nothing can be refunded to it.");

                var electronicRefundable = electronicTenders.Sum(t => t.Available);
                if (plainRefund > electronicRefundable)
                {
                    throw new DomainException(
                        "RETURN_REFUND_EXCEEDS_TENDER",
                        $"A refund of {plainRefund} is more than {electronicMethodNames} can still refund on this sale ({electronicRefundable}).")
                    {
                        Details = new { RefundAmount = plainRefund, MaximumRefund = electronicRefundable },
                    };
                }
            }
        }

        // The cash check is independent of the branches above and compares against what the sale
        // can still refund in cash.
        if (string.Equals(request.RefundMethod, "Cash", StringComparison.OrdinalIgnoreCase)
            && request.RefundAmount is { } cashRefund
            && cashRefund > 0)
        {
            var availableCash = await ReturnCashRefund.AvailableAsync(_db, _tenant.TenantId, ticket.Id, ct);
            if (cashRefund > availableCash)
            {
                throw new DomainException(
                    "RETURN_CASH_REFUND_EXCEEDS_CASH_PAID",
                    $"A cash refund of {cashRefund} is more than this sale can still refund in cash ({availableCash}).")
                {
                    Details = new { RefundAmount = cashRefund, AvailableCash = availableCash },
                };
            }
        }

        // This query is only composed here; it runs when the inventory link is read below.
        var catalog = _db.Products.AsNoTracking()
            .Where(p => p.Id == orderLine.ProductId && p.TenantId == _tenant.TenantId);

        var inventoryItemId = await catalog
            .Select(p => p.InventoryItemId)
            .FirstOrDefaultAsync(ct);

        // Both a missing link and an empty Guid are rejected; nothing has been saved yet, and an
        // owned transaction that is disposed without a commit rolls back, releasing the line lock.
        if (inventoryItemId is null || inventoryItemId == Guid.Empty)
            throw new DomainException(
                "RETURN_NO_INVENTORY_LINK",
                "Order line product has no linked inventory item; cannot create return.");

        // The store is resolved from the ticket's branch together with the optional store in the
        // request.
        var resolvedStore = await StoreDirectory.ResolveAsync(
            _db, _tenant.TenantId, ticket.BranchId, request.StoreId, ct);

        // Serial and batch numbers come from the order line, not from the request, so the return
        // always carries what was sold.
        var customerReturn = CustomerReturn.Create(
            _tenant.TenantId,
            ticket.Id,
            orderLine.Id,
            inventoryItemId.Value,
            resolvedStore,
            request.QuantityReturned,
            request.ReasonCode,
            request.IsRestockable,
            _tenant.UserId,
            request.Notes,
            orderLine.SerialNumber,
            orderLine.BatchNumber,
            request.RefundMethod,
            request.RefundAmount);

        _db.CustomerReturns.Add(customerReturn);
        await _db.SaveChangesAsync(ct);
        // Only a transaction opened here is committed; when the caller's transaction was joined,
        // committing it is left to the caller.
        if (ownedTransaction is not null) await ownedTransaction.CommitAsync(ct);

        // An RMA is attempted only when requested and when the sold line had a serial number.
        if (request.CreateRma && !string.IsNullOrEmpty(customerReturn.OriginalSerialNumber))
        {
            var serialRecord = await _db.SerialNumbers
                .FirstOrDefaultAsync(
                    s => s.TenantId == _tenant.TenantId
                         && s.SerialNumber == customerReturn.OriginalSerialNumber,
                    ct);

            // If the serial number has no record, no RMA is created and the return stands as
            // saved.
            if (serialRecord is not null)
            {
                // The suffix is the tenant's total RMA count plus one, padded to four digits, so
                // 41 existing RMAs give 0042; the count spans all months, so the suffix does not
                // restart when the year-month prefix from the business calendar changes.
                var existingCount = await _db.RmaRequests
                    .CountAsync(r => r.TenantId == _tenant.TenantId, ct);
                var today = (await _calendar.GetAsync(ct)).Today();
                var prefix = $"RMA-{today.ToString("yyyyMM", CultureInfo.InvariantCulture)}-";
                var rmaNumber = $"{prefix}{existingCount + 1:D4}";

                // The RMA description is the request notes, or the reason code when the notes are
                // blank.
                var rma = RmaRequest.Create(
                    _tenant.TenantId,
                    rmaNumber,
                    serialRecord.Id,
                    customerReturn.InventoryItemId,
                    StoreRef.Of(customerReturn),
                    serialRecord.SerialNumber,
                    string.IsNullOrWhiteSpace(request.Notes) ? request.ReasonCode : request.Notes,
                    _tenant.UserId,
                    customerReturn.Id);

                _db.RmaRequests.Add(rma);

                // The return is still tracked from the earlier Add, so this second save writes
                // both the new RMA and the link; with an owned transaction it runs after the
                // commit.
                customerReturn.LinkRma(rma.Id);
                await _db.SaveChangesAsync(ct);
            }
        }

        _logger.LogInformation(
            "Customer return {ReturnId} created for ticket {TicketId}",
            customerReturn.Id, ticket.Id);

        // The DTO is built from the saved entity plus the ticket and line data already loaded.
        return await BuildDto(customerReturn, ticket.TicketNumber, ticket.DisplayNumber, orderLine, ct);
    }

    /// <summary>
    /// Adds the inventory item names, the store name and the refund method details to the return; a
    /// missing item leaves its names null and a missing store gives an empty name.
    /// </summary>
    private async Task<CustomerReturnDto> BuildDto(
        CustomerReturn r,
        int ticketNumber,
        string ticketDisplayNumber,
        OrderLine line,
        CancellationToken ct)
    {
        var joinedItem = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.Id == r.InventoryItemId)
            .Select(i => new { i.NameAr, i.NameEn })
            .FirstOrDefaultAsync(ct);

        var storeName = await _db.Stores.AsNoTracking()
            .Where(s => s.Id == r.StoreId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // Resolve the refund method into its display name and tender type; a missing or
        // unknown method leaves both null.
        var refundMethodInfo = await ReturnCashRefund.MethodNamesAsync(_db, [r.RefundMethod], ct);

        // A null or unrecognised refund method falls to default, leaving both the name and the
        // tender type null.
        var (refundMethodName, refundTenderType) =
            r.RefundMethod is not null && refundMethodInfo.TryGetValue(r.RefundMethod, out var info)
                ? info
                : default;

        // Product names and the unit code are taken from the order line, while the item names come
        // from the inventory item.
        return new CustomerReturnDto(
            r.Id,
            r.TicketId,
            ticketNumber,
            ticketDisplayNumber,
            r.OrderLineId,
            r.InventoryItemId,
            joinedItem?.NameAr,
            joinedItem?.NameEn,
            r.BranchId,
            r.QuantityReturned,
            r.ReasonCode,
            r.Notes,
            r.Status,
            r.IsRestockable,
            r.OriginalSerialNumber,
            r.OriginalBatchNumber,
            r.CreatedAt,
            r.ProcessedAt,
            r.RefundMethod,
            r.RefundAmount,
            r.RmaRequestId,
            line.ProductNameAr,
            line.ProductNameEn,
            r.StoreId,
            storeName,
            refundMethodName,
            refundTenderType,
            line.UnitCode);
    }
}
