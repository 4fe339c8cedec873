using Alnerio.Domain.Common.Entities;

namespace Alnerio.Application.Notifications;

/// <summary>
/// Pushes persisted notifications to connected clients.
/// </summary>
public interface INotificationPush
{
    /// <summary>
    /// Takes rows that are already stored, so a push follows the write rather than standing in for
    /// it.
    /// </summary>
    Task PushAsync(IReadOnlyList<Notification> stored, CancellationToken ct);
}
