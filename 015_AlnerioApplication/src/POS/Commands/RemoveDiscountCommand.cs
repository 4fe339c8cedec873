/*
 * Deletes one cart-level calculation from an open ticket, writes the recalculated totals, and
 * returns the reloaded ticket. The handler first checks that the ticket is not closed or voided.
 * It then looks up the calculation on that ticket and refuses tax rows. Only after these checks
 * does it open a transaction for the delete and the totals update. Post-commit follow-up runs
 * after the commit, and the fresh ticket is mapped last.
 */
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

/// <summary>Removes a cart-level discount (<see cref="TicketCalculation"/>).</summary>
public record RemoveDiscountCommand(Guid TicketId, Guid CalculationId)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:apply_discount";
}

public class RemoveDiscountCommandHandler(
    ITenantDbContext db,
    AutoTaxService autoTaxService,
    TicketStatusFollow follow,
    ILogger<RemoveDiscountCommandHandler> logger)
    : IRequestHandler<RemoveDiscountCommand, TicketDto>
{
    public async Task<TicketDto> Handle(RemoveDiscountCommand request, CancellationToken ct)
    {
        logger.LogInformation("Removing discount {CalculationId} from ticket {TicketId}", request.CalculationId,
            request.TicketId);

        // The ticket is loaded untracked, so it serves as a read-only snapshot; an unknown id
        // raises NotFoundException.
        var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
                     ?? throw new NotFoundException(nameof(Ticket), request.TicketId);
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // Filtering on TicketId as well means a calculation id that belongs to another ticket is
        // reported as not found instead of being removed.
        var calc = await db.TicketCalculations
            .FirstOrDefaultAsync(c => c.Id == request.CalculationId && c.TicketId == request.TicketId, ct)
                   ?? throw new DomainException("CALCULATION_NOT_FOUND",
                       $"Calculation {request.CalculationId} not found on this ticket.");

        if (calc.IsTax)
            throw new DomainException("CANNOT_REMOVE_AUTO_TAX",
                "Auto-applied tax calculations cannot be manually removed.");

        // Disposing this transaction without reaching CommitAsync rolls back the delete, so a
        // failure in the totals step leaves the calculation in place.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        db.TicketCalculations.Remove(calc);
        await db.SaveChangesAsync(ct);

        // Reuses the snapshot's stored Subtotal instead of summing lines, and passes follow into
        // the totals step while the transaction is still open.
        await TicketOperations.PersistRecalculatedTotalsAsync(db, autoTaxService, ticket,
            ticket.Subtotal, ct, follow: follow);

        await tx.CommitAsync(ct);

        logger.LogInformation("Discount removed from ticket {TicketId}", request.TicketId);

        // Reached only after a successful commit, so follow-up never runs for a rolled-back
        // removal.
        await follow.AfterCommitPendingAsync(ct);

        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
