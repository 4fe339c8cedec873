/*
 * Handles a request to set the notes on one order line and return the refreshed ticket. It reads
 * the ticket untracked to check its state, then loads the tracked line, restricted to that ticket.
 * It sets the notes, saves once and maps a freshly reloaded ticket. Totals are not recomputed and
 * no explicit transaction is opened.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using FluentValidation;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Behaviors;

namespace Alnerio.Application.POS.Commands;

public class SetOrderLineNotesCommandHandler : IRequestHandler<SetOrderLineNotesCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<SetOrderLineNotesCommandHandler> _logger;

    public SetOrderLineNotesCommandHandler(
        ITenantDbContext db,
        ILogger<SetOrderLineNotesCommandHandler> logger) => (_db, _logger) = (db, logger);

    public async Task<TicketDto> Handle(SetOrderLineNotesCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Setting notes on order line {OrderLineId} of ticket {TicketId}",
            request.OrderLineId, request.TicketId);

        // Pre-check: refuse to modify lines on a closed/voided ticket.
        var ticketInfo = await _db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new Common.Exceptions.NotFoundException("Ticket", request.TicketId);
        TicketOperations.EnsureNotClosedOrVoided(ticketInfo);

        // The line must match both its own ID and the ticket ID, so a line ID that belongs to
        // another ticket gives NotFound instead of being edited.
        var line = await _db.OrderLines
            .FirstOrDefaultAsync(ol => ol.Id == request.OrderLineId && ol.TicketId == request.TicketId, ct)
            ?? throw new Common.Exceptions.NotFoundException("OrderLine", request.OrderLineId);

        // The line is tracked, unlike the ticket above, so the SaveChangesAsync call persists this
        // change.
        line.SetNotes(request.Notes);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Notes set on order line {OrderLineId}", request.OrderLineId);
        // The ticket is reloaded after the save, so the returned DTO reflects what was stored.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
