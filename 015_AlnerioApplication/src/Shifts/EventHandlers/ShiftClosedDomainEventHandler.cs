/*
 * Copies a closed shift's identifiers, cash figures and drawer id from the domain notification
 * into an application event and publishes it. Publishing failures are logged and swallowed, so
 * handling the domain notification completes even when a downstream consumer throws.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Shifts.Events;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Shifts.EventHandlers;

/// <summary>
/// Translates domain <see cref="ShiftClosedDomainEvent"/> into an Application-layer
/// <see cref="ShiftClosedEvent"/> and publishes it so cross-context consumers can react.
/// </summary>
public class ShiftClosedDomainEventHandler(IPublisher publisher, ILogger<ShiftClosedDomainEventHandler> logger) : INotificationHandler<ShiftClosedDomainEvent>
{
    private readonly IPublisher _publisher = publisher;
    private readonly ILogger<ShiftClosedDomainEventHandler> _logger = logger;

    public async Task Handle(ShiftClosedDomainEvent notification, CancellationToken ct)
    {
        try
        {
            // Variance is passed through from the domain event as it stands, not recomputed from
            // expected and actual cash.
            await _publisher.Publish(new ShiftClosedEvent(
                notification.ShiftId,
                notification.TenantId,
                notification.BranchId,
                notification.UserId,
                notification.ExpectedCash,
                notification.ActualCash,
                notification.Variance,
                notification.DrawerTerminalId), ct);
        }
        catch (Exception ex)
        {
            // Because the exception is caught here, a failing subscriber never propagates to the
            // caller; only this log entry records it.
            _logger.LogError(ex, "Rule engine event failed for ShiftClosed {ShiftId}, proceeding", notification.ShiftId);
        }
    }
}
