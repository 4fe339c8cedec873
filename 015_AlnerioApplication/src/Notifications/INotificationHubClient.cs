/*
 * Calls a connected client receives for notifications: user messages, entity and ticket status
 * changes, daily availability, issued receipts, and live-change signals whose areas
 * LiveChangeAreas lists.
 */
namespace Alnerio.Application.Notifications;

public interface INotificationHubClient
{
    Task ReceiveMessage(UserNotification notification);
    Task EntityStateChanged(EntityStateChangedNotification notification);
    Task TicketStatusChanged(TicketStatusChangedNotification notification);
    Task DailyAvailabilityChanged(DailyAvailabilityChangedNotification notification);
    Task ReceiptIssued(ReceiptIssuedNotification notification);
    Task LiveChange(LiveChangeNotification notification);
}
