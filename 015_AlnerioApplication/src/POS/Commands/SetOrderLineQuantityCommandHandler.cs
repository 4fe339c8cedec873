/*
 * Changes the quantity of one active, unsent order line on a modifiable ticket and returns the
 * reloaded ticket. Each attempt runs through DailyAvailabilityRetry with a fresh
 * AvailabilityPending, and Handle publishes what the final attempt recorded. An attempt first
 * validates against untracked reads and the stock check. It then opens a transaction, refreshes
 * the tracked line, re-checks its state, moves daily-counted availability, saves the quantity and
 * recomputes ticket totals before committing. The status follow-up and the ticket reload run after
 * the commit.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Mediation;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public class SetOrderLineQuantityCommandHandler(
    ITenantDbContext db,
    AutoTaxService autoTaxService,
    Alnerio.Application.Automation.StatusGroups.TicketStatusFollow follow,
    TimeProvider clock,
    DailyAvailabilityLedger availability,
    ILogger<SetOrderLineQuantityCommandHandler> logger) : IRequestHandler<SetOrderLineQuantityCommand, TicketDto>
{
    public async Task<TicketDto> Handle(SetOrderLineQuantityCommand request, CancellationToken ct)
    {
        var pending = new AvailabilityPending();
        var result = await DailyAvailabilityRetry.RunAsync(db, logger, () =>
        {
            // Resetting here means a retried attempt drops ledger moves recorded by a failed
            // earlier attempt, so only the final attempt's moves are published.
            pending = new AvailabilityPending();
            return AttemptAsync(request, pending, ct);
        });
        // This is reached only when RunAsync returns normally, so moves from an attempt that ended
        // in an exception are not published here.
        await availability.PublishAsync(pending, ct);
        return result;
    }

    private async Task<TicketDto> AttemptAsync(
        SetOrderLineQuantityCommand request, AvailabilityPending pending, CancellationToken ct)
    {
        logger.LogInformation("Setting quantity {Quantity} on order line {OrderLineId} of ticket {TicketId}",
            request.Quantity, request.OrderLineId, request.TicketId);

        var ticket = await db.Tickets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);
        TicketOperations.EnsureModifiable(ticket);

        // If no matching line exists, this yields Guid.Empty, the availability refresh is skipped,
        // and the tracked lookup below throws ORDER_NOT_FOUND.
        var lineProductId = await db.OrderLines.AsNoTracking()
            .Where(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId)
            .Select(o => o.ProductId)
            .FirstOrDefaultAsync(ct);
        if (lineProductId != Guid.Empty)
            await availability.EnsureCurrentAsync(ticket.BranchId, [lineProductId], ct);

        // This line is tracked, unlike the earlier reads, so SetQuantity below is written by
        // SaveChangesAsync.
        var line = await db.OrderLines.FirstOrDefaultAsync(
            o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
            ?? throw new DomainException("ORDER_NOT_FOUND", $"Order line {request.OrderLineId} not found on this ticket.");

        if (line.State != "New")
            throw new DomainException("ORDER_NOT_NEW",
                "Only active (non-voided, non-gifted) items can have their quantity changed.");

        if (line.IsTimed)
            throw new DomainException("TIMED_LINE_FIXED",
                "A timed line is fixed by its session — void it to take it off the ticket.");

        if (line.SentAt is not null)
            throw new DomainException("ORDER_ALREADY_SENT",
                "Cannot change the quantity of an item already sent to the kitchen.");

        // InventoryUnitFactor converts a sale quantity into inventory units for the stock check
        // below. For example, a new quantity of 3 at factor 0.5 checks 1.5 units. A missing
        // product gives factor 1 and no inventory item.
        var prodSale = await db.Products.AsNoTracking()
            .Where(p => p.Id == line.ProductId)
            .Select(p => new { p.InventoryItemId, p.UnitCode, p.QuantityDecimals, p.InventoryUnitFactor })
            .FirstOrDefaultAsync(ct);
        // The product's decimal count applies only while the line still sells in the product's
        // unit. For example, product "kg" with 3 decimals and line "kg" gives 3. A missing product
        // or a different unit falls back to the unit's maximum.
        var qtyDec = prodSale is not null && prodSale.UnitCode == line.UnitCode
            ? prodSale.QuantityDecimals : SaleUnits.MaxDecimalsOf(line.UnitCode);
        QuantityRules.Validate(request.Quantity, line.UnitCode, qtyDec);

        // Raising the quantity: the new amount, in inventory units, must still
        // be sellable from the referenced inventory item.
        if (request.Quantity > line.Quantity)
            await SellableLotStock.EnsureCanSellAsync(db, ticket.TenantId, ticket.BranchId,
                ticket.Id, prodSale?.InventoryItemId,
                request.Quantity * (prodSale?.InventoryUnitFactor ?? 1m), line.Id, clock, ct);

        // The ledger move, the line save and the totals share this transaction. An exception
        // before CommitAsync leaves it uncommitted when it is disposed.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        TicketDto result;

        // The refresh happens inside the transaction so the state re-check below sees values
        // written by competing requests.
        await availability.RefreshLineAsync(line, ticket.BranchId, ct);

        // Re-check after the refresh: a competing void/cancel/send must abort
        // the stale in-memory line rather than be resurrected by the save.
        if (line.State != "New")
            throw new DomainException("ORDER_NOT_NEW",
                "Only active (non-voided, non-gifted) items can have their quantity changed.");
        if (line.SentAt is not null)
            throw new DomainException("ORDER_ALREADY_SENT",
                "Cannot change the quantity of an item already sent to the kitchen.");

        // A daily-counted line moves on the availability ledger to the new quantity.
        if (line.IsDailyCounted)
            await availability.MoveAsync(line, ticket.BranchId, request.Quantity,
                isNew: false, pending, ct);

        // The line is saved before the subtotal is recalculated, because
        // RecalculateActiveSubtotalAsync reads the persisted lines through db.
        line.SetQuantity(request.Quantity);
        await db.SaveChangesAsync(ct);

        var computedSubtotal = await TicketOperations.RecalculateActiveSubtotalAsync(db, request.TicketId, ct);
        // Totals are written against the untracked ticket from the first read, inside the same
        // transaction.
        await TicketOperations.PersistRecalculatedTotalsAsync(db, autoTaxService, ticket, computedSubtotal, ct,
            zeroTotalSettles: false, follow: follow);
        await transaction.CommitAsync(ct);

        logger.LogInformation("Order line {OrderLineId} quantity set; ticket {TicketId} subtotal {Subtotal}",
            request.OrderLineId, request.TicketId, computedSubtotal);

        // After commit: run the pending status follow-up for the ticket.
        await follow.AfterCommitPendingAsync(ct);

        // The reload comes after the commit and the follow-up, so the DTO reflects both. The
        // business day comes from the availability ledger.
        result = await TicketOperations.ReloadAndMapAsync(db,
            request.TicketId, ct, businessToday: await availability.TodayAsync(ct));

        return result;
    }
}
