/*
 * Moves one kitchen display ticket to its next state for the current user, saves it with a single
 * retry on a concurrency conflict, and returns the ticket as a DTO. Kitchen readiness of the
 * parent ticket is checked before and after the save, so a ready event is published only when this
 * advance makes it ready. After a successful save, a state-change notification goes to the
 * ticket's station. The path where another process already advanced the ticket returns early and
 * sends neither.
 */
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Application.KDS.Interfaces;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Commands;

public class AdvanceKdsTicketStateCommandHandler : IRequestHandler<AdvanceKdsTicketStateCommand, KdsTicketDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IKdsNotificationService _kdsNotification;
    private readonly IPublisher _publisher;
    private readonly ILogger<AdvanceKdsTicketStateCommandHandler> _logger;

    public AdvanceKdsTicketStateCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IKdsNotificationService kdsNotification,
        IPublisher publisher,
        ILogger<AdvanceKdsTicketStateCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _kdsNotification = kdsNotification;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<KdsTicketDto> Handle(AdvanceKdsTicketStateCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Advancing KDS ticket {TicketId} state", request.Id);

        // Order lines are loaded with the ticket because MapToDto projects them into the returned
        // DTO.
        var ticket = await _db.KdsTickets
            .Include(t => t.OrderLines)
            .FirstOrDefaultAsync(t => t.Id == request.Id, ct);

        if (ticket is null)
        {
            throw new NotFoundException(nameof(KdsTicket), request.Id);
        }

        var previousState = ticket.State;
        // Readiness is captured before Advance and the save, so the later comparison sees the
        // change this call causes rather than a ticket that was already ready.
        var (wasReady, _) = await TicketKitchenReadiness.EvaluateAsync(_db, ticket.TicketId, ct);

        // Attempt state advancement with concurrency retry
        ticket.Advance(_tenant.UserId);

        // With maxRetries at 1 the loop allows two passes, but the catch branch always ends in
        // break or return. So there is one save and at most one retry save, and the retry save has
        // no guard: a second conflict propagates to the caller.
        int maxRetries = 1;
        for (int attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                await _db.SaveChangesAsync(ct);
                break;
            }
            catch (DbUpdateConcurrencyException) when (attempt < maxRetries)
            {
                _logger.LogWarning("Concurrency conflict advancing KDS ticket {TicketId}, reloading", request.Id);
                // Reload discards the local Advance in favour of database values, and the order
                // lines are reloaded as well, so the state check and any returned DTO reflect the
                // other writer. The check below uses the state enum's declared order. For example,
                // if previousState was the first state and the reload shows a later one, the DTO
                // is returned without a notification or readiness publishing.
                await _db.Entry(ticket).ReloadAsync(ct);
                await _db.Entry(ticket).Collection(t => t.OrderLines).LoadAsync(ct);

                // If state already advanced by another process, just return current state
                if (ticket.State > previousState)
                {
                    _logger.LogInformation("KDS ticket {TicketId} already advanced to {State}", request.Id, ticket.State);
                    return MapToDto(ticket);
                }

                ticket.Advance(_tenant.UserId);
                await _db.SaveChangesAsync(ct);
                break;
            }
        }

        var (isNowReady, activeCount) = await TicketKitchenReadiness.EvaluateAsync(_db, ticket.TicketId, ct);
        // Publishing happens only when readiness goes from false to true, so advancing a ticket
        // that was already ready does not publish again.
        if (!wasReady && isNowReady)
            await TicketKitchenReadiness.PublishReadyAsync(_db, _publisher, _tenant, _logger, ticket.TicketId, activeCount, ct);

        // The state is sent as its enum name, the same string form the DTO uses.
        await _kdsNotification.SendStateChangeAsync(_tenant.TenantId, ticket.StationId, ticket.Id, ticket.State.ToString(), _tenant.UserId, ct);
        return MapToDto(ticket);
    }

    /// <summary>
    /// Enums are turned into strings and order lines are sorted by SortOrder. Voided lines stay in
    /// the list with IsVoided set.
    /// </summary>
    private static KdsTicketDto MapToDto(KdsTicket ticket)
    {
        return new KdsTicketDto(
            ticket.Id, ticket.StationId, ticket.TicketId, ticket.TicketNumber, ticket.DisplayNumber,
            ticket.State.ToString(), ticket.Priority.ToString(), ticket.CreatedByUserName,
            ticket.CreatedAt, ticket.StartedAt, ticket.ReadyAt, ticket.ServedAt, ticket.VoidedAt, ticket.ModifiedAt,
            ticket.EntityId, ticket.EntityTypeName, ticket.EntityName,
            ticket.OrderLines.OrderBy(ol => ol.SortOrder).Select(ol => new KdsOrderLineDto(
                ol.Id, ol.OrderLineId, ol.ProductNameAr, ol.ProductNameEn,
                ol.Quantity, ol.ModifiersJson, ol.CustomizationsJson, ol.Notes, ol.SortOrder, ol.IsVoided, ol.UnitCode)).ToList());
    }
}
