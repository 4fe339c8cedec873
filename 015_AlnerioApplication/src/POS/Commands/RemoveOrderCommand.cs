/*
 * Removes a not-yet-sent order line from a ticket, releases any daily-availability effect of that
 * line, and recalculates totals. Handle wraps the work in DailyAvailabilityRetry.RunAsync. Each
 * attempt gets a fresh AvailabilityPending that collects availability changes, and only the
 * collector of the final attempt is published after the retry loop ends. Inside an attempt, the
 * line's state is checked before the transaction and checked again after its availability row is
 * refreshed under lock. The delete, the subtotal recompute and the totals update all share one
 * transaction.
 */
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
///     Removes a new (not-yet-sent) order line from a ticket and recalculates totals.
/// </summary>
public record RemoveOrderCommand(
    Guid TicketId,
    Guid OrderLineId
) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public class RemoveOrderCommandHandler(
    ITenantDbContext db,
    AutoTaxService autoTaxService,
    DailyAvailabilityLedger availability,
    ILogger<RemoveOrderCommandHandler> logger)
    : IRequestHandler<RemoveOrderCommand, TicketDto>
{
    public async Task<TicketDto> Handle(RemoveOrderCommand request, CancellationToken ct)
    {
        // Replaced at the start of every attempt, so changes collected by a failed attempt are
        // discarded rather than published.
        var pending = new AvailabilityPending();
        var result = await DailyAvailabilityRetry.RunAsync(db, logger, () =>
        {
            pending = new AvailabilityPending();
            return AttemptAsync(request, pending, ct);
        });

        // Publishing happens outside the retry and after it returns; if RunAsync throws, nothing
        // is published.
        await availability.PublishAsync(pending, ct);
        return result;
    }

    private async Task<TicketDto> AttemptAsync(
        RemoveOrderCommand request, AvailabilityPending pending, CancellationToken ct)
    {
        logger.LogInformation("Removing order line {OrderLineId} from ticket {TicketId}", request.OrderLineId,
            request.TicketId);

        var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
                     ?? throw new NotFoundException(nameof(Ticket), request.TicketId);
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // Untracked projection of just the product id. A missing line yields Guid.Empty, which
        // skips the availability check; the tracked lookup below then throws ORDER_NOT_FOUND.
        var productId = await db.OrderLines.AsNoTracking()
            .Where(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId)
            .Select(o => o.ProductId).FirstOrDefaultAsync(ct);
        if (productId != Guid.Empty)
            await availability.EnsureCurrentAsync(ticket.BranchId, [productId], ct);

        var orderLine = await db.OrderLines.FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
                        ?? throw new DomainException("ORDER_NOT_FOUND",
                            $"Order line {request.OrderLineId} not found on this ticket.");

        // Early rejection before any transaction or lock is taken.
        if (orderLine.State != "New")
            throw new DomainException("ORDER_NOT_NEW", "Only new orders can be removed.");

        orderLine.EnsureRemovable();

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Reservado real sobre el valor vigente, migrado DENTRO del recálculo.
        await availability.RefreshLineAsync(orderLine, ticket.BranchId, ct, lockRow: true);
        // State and removability are checked again after the locked refresh, since the line may
        // have changed between the first read and the lock.
        if (orderLine.State != "New")
            throw new DomainException("ORDER_NOT_NEW", "Only new orders can be removed.");
        orderLine.EnsureRemovable();
        // Only daily-counted lines touch the ledger; MoveAsync is given 0m and false and records
        // its effect into pending for publishing after the retry.
        if (orderLine.IsDailyCounted)
            await availability.MoveAsync(orderLine, ticket.BranchId, 0m, false, pending, ct);

        db.OrderLines.Remove(orderLine);
        await db.SaveChangesAsync(ct);

        // Recomputed after SaveChangesAsync, so the deleted line is already excluded from the sum.
        var subtotal = await TicketOperations.RecalculateActiveSubtotalAsync(db, request.TicketId, ct);
        // Unlike the discount handlers, this call passes zeroTotalSettles: false explicitly and
        // passes no follow.
        await TicketOperations.PersistRecalculatedTotalsAsync(
            db, autoTaxService, ticket, subtotal, ct, zeroTotalSettles: false);

        await tx.CommitAsync(ct);

        logger.LogInformation("Order line {OrderLineId} removed from ticket {TicketId}", request.OrderLineId,
            request.TicketId);
        // orderLine is still usable in memory after the delete, so its ProductId can be passed to
        // the reload together with today's availability date.
        return await TicketOperations.ReloadAndMapAsync(
            db, request.TicketId, ct, await availability.TodayAsync(ct), true,
            [orderLine.ProductId]);
    }
}
