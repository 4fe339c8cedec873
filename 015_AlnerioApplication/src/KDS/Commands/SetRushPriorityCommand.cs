/*
 * Marks a kitchen display ticket as rush and returns the updated ticket. The command carries only
 * the ticket id and declares the feature and permission it needs. The handler loads the ticket
 * with its order lines, calls the domain SetRush, saves, and builds the DTO inline. It throws
 * NotFoundException for an unknown id and catches no save exceptions.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.KDS.Commands;

// ==================== SET RUSH PRIORITY ON KDS TICKET ====================

public record SetRushPriorityCommand(Guid KdsTicketId) : IRequest<KdsTicketDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementations, so these values are reachable only through
    /// IRequireFeature and IRequirePermission, not as members of the record.
    /// </summary>
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:manage";
}

public class SetRushPriorityCommandHandler : IRequestHandler<SetRushPriorityCommand, KdsTicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<SetRushPriorityCommandHandler> _logger;

    public SetRushPriorityCommandHandler(
        ITenantDbContext db,
        ILogger<SetRushPriorityCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<KdsTicketDto> Handle(SetRushPriorityCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Setting rush priority on KDS ticket {TicketId}", request.KdsTicketId);

        // Order lines are included because the response DTO lists them.
        var ticket = await _db.KdsTickets
            .Include(t => t.OrderLines)
            .FirstOrDefaultAsync(t => t.Id == request.KdsTicketId, ct)
            ?? throw new NotFoundException(nameof(KdsTicket), request.KdsTicketId);

        ticket.SetRush();
        await _db.SaveChangesAsync(ct);

        // Same field layout as the recall handler's mapping: enum names as strings and order lines
        // sorted by SortOrder.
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
