/*
 * Declares the pushes the application sends: one method targets a single user by id, and five
 * target a whole tenant. Each of them takes a notification record and an optional cancellation
 * token.
 */
namespace Alnerio.Application.Notifications;

/// <summary>Pushes notifications to users and to the tenant's connected screens.</summary>
public interface IUserNotificationService
{
    Task SendToUserAsync(Guid userId, UserNotification notification, CancellationToken ct = default);
    Task SendEntityStateChangedAsync(Guid tenantId, EntityStateChangedNotification notification, CancellationToken ct = default);
    Task SendTicketStatusChangedAsync(Guid tenantId, TicketStatusChangedNotification notification, CancellationToken ct = default);
    Task SendDailyAvailabilityChangedAsync(Guid tenantId, DailyAvailabilityChangedNotification notification, CancellationToken ct = default);
    Task SendReceiptIssuedAsync(Guid tenantId, ReceiptIssuedNotification notification, CancellationToken ct = default);
    Task SendLiveChangeAsync(Guid tenantId, LiveChangeNotification notification, CancellationToken ct = default);
}
