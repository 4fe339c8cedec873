/*
 * Recalls a kitchen display ticket and returns it as a DTO. The handler loads the ticket with its
 * order lines, applies the domain Recall with the current user's id, and saves. On an optimistic
 * concurrency conflict it reloads the ticket from the database. It then either returns the
 * reloaded ticket, if its state has already moved below the one first read, or applies the recall
 * once more and saves again.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.KDS.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.KDS.Commands;

// ==================== RECALL KDS TICKET ====================

public partial record RecallKdsTicketCommand;

public class RecallKdsTicketCommandHandler : IRequestHandler<RecallKdsTicketCommand, KdsTicketDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<RecallKdsTicketCommandHandler> _logger;

    public RecallKdsTicketCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<RecallKdsTicketCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<KdsTicketDto> Handle(RecallKdsTicketCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Recalling KDS ticket {TicketId}", request.Id);

        var ticket = await _db.KdsTickets
            .Include(t => t.OrderLines)
            .FirstOrDefaultAsync(t => t.Id == request.Id, ct)
            ?? throw new NotFoundException(nameof(KdsTicket), request.Id);

        // Captured before Recall changes the entity, so the conflict branch can compare against
        // the state this request started from.
        var previousState = ticket.State;
        ticket.Recall(_tenant.UserId);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            _logger.LogWarning(
                "Concurrency conflict recalling KDS ticket {TicketId}, reloading",
                request.Id);
            // ReloadAsync overwrites the tracked values with the database row and drops the
            // pending recall, and the second call refreshes the order lines the DTO needs.
            await _db.Entry(ticket).ReloadAsync(ct);
            await _db.Entry(ticket).Collection(t => t.OrderLines).LoadAsync(ct);

            // Compares enum values by their underlying number. A lower state than the one first
            // read is taken to mean another writer already recalled the ticket, so nothing is
            // saved.
            if (ticket.State < previousState)
            {
                _logger.LogInformation("KDS ticket {TicketId} already recalled to {State}",
                    request.Id, ticket.State);
                return MapToDto(ticket);
            }

            // Retried on the fresh values. This second save is outside any try, so a further
            // conflict reaches the caller.
            ticket.Recall(_tenant.UserId);
            await _db.SaveChangesAsync(ct);
        }

        return MapToDto(ticket);
    }

    private static KdsTicketDto MapToDto(KdsTicket ticket)
    {
        // State and Priority are sent as enum names, and order lines are sorted by SortOrder so
        // clients receive them in display order.
        return new KdsTicketDto(
            ticket.Id,
            ticket.StationId,
            ticket.TicketId,
            ticket.TicketNumber,
            ticket.DisplayNumber,
            ticket.State.ToString(),
            ticket.Priority.ToString(),
            ticket.CreatedByUserName,
            ticket.CreatedAt,
            ticket.StartedAt,
            ticket.ReadyAt,
            ticket.ServedAt,
            ticket.VoidedAt,
            ticket.ModifiedAt,
            ticket.EntityId,
            ticket.EntityTypeName,
            ticket.EntityName,
            ticket.OrderLines
                .OrderBy(ol => ol.SortOrder)
                .Select(ol => new KdsOrderLineDto(
                    ol.Id,
                    ol.OrderLineId,
                    ol.ProductNameAr,
                    ol.ProductNameEn,
                    ol.Quantity,
                    ol.ModifiersJson,
                    ol.CustomizationsJson,
                    ol.Notes,
                    ol.SortOrder,
                    ol.IsVoided,
                    ol.UnitCode))
                .ToList());
    }
}
