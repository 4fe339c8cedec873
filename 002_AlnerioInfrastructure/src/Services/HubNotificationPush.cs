/*
 * Delivers already stored notifications live over SignalR with one ReceiveMessage call per
 * notification, each sent to the group named by that notification's tenant and user.
 */
using Microsoft.AspNetCore.SignalR;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common.Entities;

namespace Alnerio.Infrastructure.Services;

/// <summary>
/// The SignalR implementation of <see cref="INotificationPush"/> — pushes each stored
/// notification to the owning user's user group via <c>ReceiveMessage</c>.
/// </summary>
public sealed class HubNotificationPush<THub> : INotificationPush
    where THub : Hub<INotificationHubClient>
{
    private readonly IHubContext<THub, INotificationHubClient> _hubContext;

    public HubNotificationPush(IHubContext<THub, INotificationHubClient> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task PushAsync(IReadOnlyList<Notification> stored, CancellationToken ct)
    {
        foreach (var notification in stored)
        {
            // Sends are awaited one at a time in list order, so a failing send leaves later
            // notifications undelivered. A null Source is sent as an empty string.
            await _hubContext.Clients
                .Group(NotificationGroups.User(notification.TenantId, notification.UserId))
                .ReceiveMessage(new UserNotification(
                    notification.Message,
                    notification.Severity,
                    notification.Source ?? string.Empty));
        }
    }
}
