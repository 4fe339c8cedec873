/*
 * Voids a ticket only while it holds nothing, then reports the change and returns the reloaded
 * ticket. A read-only snapshot is fetched first to reject missing or already voided tickets and to
 * supply the event's previous state and identifiers. A single conditional bulk update then does
 * the void itself. When that update matches no row, a follow-up count decides between a
 * running-timer error and a not-empty error. Only after a successful update is the state-change
 * event published.
 */
using Alnerio.Application.Automation.Events;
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
/// Voids an open ticket that has no activity at all — no items, no
/// payments — so a cashier who opened one by accident (or walked away)
/// can throw it away. Once anything has been added to the ticket
/// there's a record worth keeping, so this refuses.
/// </summary>
public class DiscardEmptyTicketCommandHandler : IRequestHandler<DiscardEmptyTicketCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IPublisher _publisher;
    private readonly ILogger<DiscardEmptyTicketCommandHandler> _logger;

    public DiscardEmptyTicketCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IPublisher publisher,
        ILogger<DiscardEmptyTicketCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(DiscardEmptyTicketCommand request, CancellationToken ct)
    {
        var id = request.TicketId;

        // Untracked snapshot taken before the update, so ticket.State still holds the pre-void
        // state that the event later reports as the old state.
        var ticket = await _db.Tickets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (ticket is null) throw new NotFoundException("Ticket", id);

        // Checked up front because the update below also excludes voided tickets, and without this
        // check they would surface as TICKET_NOT_EMPTY instead.
        if (ticket.State == "Voided")
            throw new DomainException("TICKET_ALREADY_VOIDED", "Ticket is already voided.");

        // The emptiness checks run inside the update itself, so an item,
        // payment or timer added in the meantime keeps the ticket open.
        var affected = await _db.Tickets
            .Where(t => t.Id == id
                && t.State != "Voided"
                && t.State != "Closed"
                && t.State != "Paid"
                && t.Subtotal == 0
                && t.GrandTotal == 0
                && t.TotalPaid == 0
                && !_db.OrderLines.Any(o => o.TicketId == id)
                && !_db.Payments.Any(p => p.TicketId == id)
                && !_db.TicketTimers.Any(x => x.TicketId == id && x.State == "Running"))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(t => t.State, "Voided")
                .SetProperty(t => t.VoidedAt, DateTime.UtcNow)
                .SetProperty(t => t.VoidedTotal, 0m)
                .SetProperty(t => t.TotalTax, 0m)
                .SetProperty(t => t.TotalDiscount, 0m)
                .SetProperty(t => t.RemainingBalance, 0m), ct);

        // The count runs only when the update matched nothing, to name the reason. For example,
        // affected 0 with two running timers throws Running(2), while a Closed ticket or one with
        // a nonzero total and no running timer falls through to TICKET_NOT_EMPTY.
        var timerRunning = affected == 0 ? await _db.TicketTimers
            .CountAsync(x => x.TicketId == id && x.State == "Running", ct) : 0;
        if (timerRunning > 0) throw TicketTimerGuards.Running(timerRunning);

        if (affected == 0)
            throw new DomainException("TICKET_NOT_EMPTY", "This ticket already holds items or payments, so it was not discarded.");

        // Recorded only as a flag carried on the event.
        var hasLink = await _db.TicketEntityLinks.AnyAsync(l => l.TicketId == id, ct);

        // ExecuteUpdateAsync has already written the void, so a publish failure is logged and
        // swallowed rather than undoing or failing the discard.
        try
        {
            await _publisher.Publish(new TicketStateChangedEvent(
                ticket.Id, ticket.TenantId, ticket.BranchId, _tenant.UserId,
                ticket.State, "Voided", 0m, 0m, ticket.Currency,
                hasLink, _tenant.TerminalId,
                departmentId: ticket.DepartmentId,
                ticketTypeId: ticket.TicketTypeId), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rule engine event failed for TicketStateChanged (discard) {TicketId}, proceeding", id);
        }

        _logger.LogInformation("Empty ticket {TicketId} discarded", id);
        // Reloaded from the database because the snapshot above still shows the pre-void state and
        // amounts.
        return await TicketOperations.ReloadAndMapAsync(_db, id, ct);
    }
}
