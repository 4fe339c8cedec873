using Alnerio.Domain.Common.Entities;

namespace Alnerio.Application.Notifications;

/// <summary>
/// Push default for hosts without a live channel: stored notifications stay in the inbox and are
/// read on the next fetch.
/// </summary>
public sealed class NoNotificationPush : INotificationPush
{
    public Task PushAsync(IReadOnlyList<Notification> stored, CancellationToken ct) => Task.CompletedTask;
}

/// <summary>Request-origin default for requests that did not come through a hub connection.</summary>
public sealed class NoRequestOrigin : IRequestOrigin
{
    public string? HubConnectionId => null;
}
