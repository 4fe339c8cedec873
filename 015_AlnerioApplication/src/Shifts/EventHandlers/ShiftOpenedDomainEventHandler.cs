using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Shifts.Events;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Shifts.EventHandlers;

/// <summary>
/// Translates domain <see cref="ShiftOpenedDomainEvent"/> into an Application-layer
/// <see cref="ShiftOpenedEvent"/> and publishes it so cross-context consumers
/// (rule automation, cash-audit alerts) can react without the Shifts module
/// reaching into their namespaces.
/// </summary>
public class ShiftOpenedDomainEventHandler(IPublisher publisher, ILogger<ShiftOpenedDomainEventHandler> logger) : INotificationHandler<ShiftOpenedDomainEvent>
{
    private readonly IPublisher _publisher = publisher;
    private readonly ILogger<ShiftOpenedDomainEventHandler> _logger = logger;

    /// <summary>
    /// The same shift and drawer identifiers are carried over, so consumers can match an open event
    /// to its later close.
    /// </summary>
    public async Task Handle(ShiftOpenedDomainEvent notification, CancellationToken ct)
    {
        // A failing consumer is logged and swallowed, so shift opening never fails because of
        // automation downstream.
        try
        {
            await _publisher.Publish(new ShiftOpenedEvent(
                notification.ShiftId,
                notification.TenantId,
                notification.BranchId,
                notification.UserId,
                notification.OpeningBalance,
                notification.DrawerTerminalId), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rule engine event failed for ShiftOpened {ShiftId}, proceeding", notification.ShiftId);
        }
    }
}
