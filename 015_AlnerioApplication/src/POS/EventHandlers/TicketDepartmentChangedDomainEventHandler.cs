/*
 * Relays a ticket's department move to the rule engine by publishing a
 * TicketDepartmentChangedEvent built only from the notification's fields. Old and new department
 * ids and old and new ticket type ids are all passed, so rules can compare the values before and
 * after the move. A publish failure is logged and suppressed.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.POS.Events;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.EventHandlers;

/// <summary>
/// Publishes the automation engine's ticketDepartmentChanged event when a
/// ticket's department is moved. No TerminalId is forwarded.
/// </summary>
public class TicketDepartmentChangedDomainEventHandler : INotificationHandler<TicketDepartmentChangedDomainEvent>
{
    private readonly IPublisher _publisher;
    private readonly ILogger<TicketDepartmentChangedDomainEventHandler> _logger;

    public TicketDepartmentChangedDomainEventHandler(IPublisher publisher,
        ILogger<TicketDepartmentChangedDomainEventHandler> logger)
    {
        _publisher = publisher;
        _logger = logger;
    }

    public async Task Handle(TicketDepartmentChangedDomainEvent notification, CancellationToken ct)
    {
        try
        {
            // The mover's user id fills the engine event's user position. No tenant service is
            // injected, so no value outside the notification is read.
            await _publisher.Publish(new TicketDepartmentChangedEvent(
                notification.TicketId, notification.TenantId, notification.BranchId,
                notification.MovedByUserId,
                notification.OldDepartmentId, notification.NewDepartmentId,
                notification.OldTicketTypeId, notification.NewTicketTypeId), ct);
        }
        catch (Exception ex)
        {
            // Swallowing the error keeps the department move in effect even when a rule fails.
            _logger.LogError(ex, "Rule engine event failed for TicketDepartmentChanged on ticket {TicketId}, proceeding", notification.TicketId);
        }
    }
}
