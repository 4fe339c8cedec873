/*
 * Maps a ticket type change to the rule engine's TicketTypeChangedEvent and publishes it, carrying
 * the old and new type plus the ticket's department from the notification. Errors are logged and
 * suppressed, so the type change itself is not undone by a failing rule.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.POS.Events;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.EventHandlers;

/// <summary>
/// Publishes the automation engine's ticketTypeChanged event when a ticket's
/// order type is changed. Mirrors TicketDepartmentChangedDomainEventHandler.
/// </summary>
public class TicketTypeChangedDomainEventHandler : INotificationHandler<TicketTypeChangedDomainEvent>
{
    private readonly IPublisher _publisher;
    private readonly ILogger<TicketTypeChangedDomainEventHandler> _logger;

    public TicketTypeChangedDomainEventHandler(IPublisher publisher,
        ILogger<TicketTypeChangedDomainEventHandler> logger)
    {
        _publisher = publisher;
        _logger = logger;
    }

    public async Task Handle(TicketTypeChangedDomainEvent notification, CancellationToken ct)
    {
        try
        {
            // Each type is sent both as an id and as a code, so rules can match on either one.
            // Only one department id is passed, taken unchanged from the notification.
            await _publisher.Publish(new TicketTypeChangedEvent(
                notification.TicketId, notification.TenantId, notification.BranchId,
                notification.ChangedByUserId,
                notification.OldTicketTypeId, notification.OldTicketTypeCode,
                notification.NewTicketTypeId, notification.NewTicketTypeCode,
                notification.DepartmentId), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rule engine event failed for TicketTypeChanged on ticket {TicketId}, proceeding", notification.TicketId);
        }
    }
}
