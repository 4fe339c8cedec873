/*
 * Turns a domain payment notification into the rule engine's PaymentAddedEvent and publishes it
 * through the mediator. Ticket, tenant, branch, user, amount, method, totals and currency are
 * copied unchanged from the notification, and the terminal id is added from the current tenant
 * service. Any exception raised while publishing is logged and not rethrown, so a failing rule
 * engine never reaches the code that raised the payment event.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Events;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.EventHandlers;

public class PaymentAddedDomainEventHandler : INotificationHandler<PaymentAddedDomainEvent>
{
    private readonly IPublisher _publisher;
    private readonly ICurrentTenantService _tenant;
    private readonly ILogger<PaymentAddedDomainEventHandler> _logger;

    public PaymentAddedDomainEventHandler(IPublisher publisher, ICurrentTenantService tenant,
        ILogger<PaymentAddedDomainEventHandler> logger)
    {
        _publisher = publisher;
        _tenant = tenant;
        _logger = logger;
    }

    /// <summary>
    /// Forwards an added payment to the rule engine. It carries the totals and remaining balance as
    /// given by the domain event.
    /// </summary>
    public async Task Handle(PaymentAddedDomainEvent notification, CancellationToken ct)
    {
        try
        {
            // The terminal id is the only value not taken from the notification: it is read from
            // the tenant service when the handler runs, not when the payment was added.
            await _publisher.Publish(new PaymentAddedEvent(
                notification.TicketId, notification.TenantId, notification.BranchId, notification.UserId,
                notification.PaymentAmount, notification.PaymentMethodName,
                notification.GrandTotal, notification.TotalPaid, notification.RemainingBalance, notification.Currency,
                terminalId: _tenant.TerminalId,
                departmentId: notification.DepartmentId, ticketTypeId: notification.TicketTypeId), ct);
        }
        catch (Exception ex)
        {
            // Because the catch takes every Exception, a cancellation through ct is also logged
            // here instead of propagating.
            _logger.LogError(ex, "Rule engine event failed for PaymentAdded on ticket {TicketId}, proceeding", notification.TicketId);
        }
    }
}
