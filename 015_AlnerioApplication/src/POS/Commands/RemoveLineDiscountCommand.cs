/*
 * Clears the discount held on a single order line and recomputes the ticket's subtotal and totals
 * in one transaction. It then runs post-commit follow-up and returns the reloaded ticket. The
 * ticket must pass EnsureModifiable, a stricter gate than the closed-or-voided check used for
 * cart-level discounts. The order line must belong to the ticket, or ORDER_NOT_FOUND is thrown.
 * The steps keep the order clear, save, recompute, persist, commit.
 */
using FluentValidation;
using Alnerio.Application.Automation.StatusGroups;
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

/// <summary>Removes the discount stored on an <see cref="OrderLine"/>.</summary>
public record RemoveLineDiscountCommand(Guid TicketId, Guid OrderLineId)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:apply_discount";
}

public class RemoveLineDiscountCommandHandler(
    ITenantDbContext db,
    AutoTaxService autoTaxService,
    TicketStatusFollow follow,
    ILogger<RemoveLineDiscountCommandHandler> logger)
    : IRequestHandler<RemoveLineDiscountCommand, TicketDto>
{
    public async Task<TicketDto> Handle(RemoveLineDiscountCommand request, CancellationToken ct)
    {
        logger.LogInformation("Removing line discount from order line {OrderLineId} on ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        // Untracked snapshot; its Subtotal is not used below because it predates the cleared
        // discount.
        var ticket = await db.Tickets.AsNoTracking()
                         .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
                     ?? throw new NotFoundException(nameof(Ticket), request.TicketId);
        TicketOperations.EnsureModifiable(ticket);

        // Scoped to the ticket, so an order line from another ticket is rejected with
        // ORDER_NOT_FOUND.
        var orderLine = await db.OrderLines
                            .FirstOrDefaultAsync(o => o.Id == request.OrderLineId && o.TicketId == request.TicketId, ct)
                        ?? throw new DomainException("ORDER_NOT_FOUND",
                            $"Order line {request.OrderLineId} not found on this ticket.");

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The change is made on the tracked line and saved inside the transaction, so the subtotal
        // query that follows already sees the line without its discount.
        orderLine.ClearLineDiscount();
        await db.SaveChangesAsync(ct);

        // The subtotal is summed again from the ticket's active lines, because clearing a line
        // discount changes that line's contribution.
        var subtotal = await TicketOperations.RecalculateActiveSubtotalAsync(db, request.TicketId, ct);
        await TicketOperations.PersistRecalculatedTotalsAsync(db, autoTaxService, ticket, subtotal, ct,
            follow: follow);

        await tx.CommitAsync(ct);

        logger.LogInformation("Line discount removed from order line {OrderLineId} on ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        // Runs only after the commit succeeds; any earlier exception skips it and the transaction
        // rolls back on dispose.
        await follow.AfterCommitPendingAsync(ct);

        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
