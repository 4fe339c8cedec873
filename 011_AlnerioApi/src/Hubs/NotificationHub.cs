using System.Collections.Concurrent;
using System.Security.Claims;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Alnerio.Api.Hubs;

/// <summary>
/// A signed-in user's live channel: it joins the tenant group (<c>tenant:{tenantId}</c>, entity, ticket,
/// availability, receipt and live-change pushes) and the user's own group (<see cref="NotificationGroups.User"/>).
/// </summary>
[Authorize]
public sealed class NotificationHub : Hub<INotificationHubClient>
{
    private readonly UserHubConnections _connections;

    public NotificationHub(UserHubConnections connections) => _connections = connections;

    public override async Task OnConnectedAsync()
    {
        // Only a user session has a user's groups; a device-host token holds no user.
        if (!Guid.TryParse(Context.User?.FindFirst("tenant_id")?.Value, out var tenantId)
            || !Guid.TryParse(Context.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var userId))
        {
            Context.Abort();
            return;
        }

        _connections.Track(Context, tenantId, userId);
        await Groups.AddToGroupAsync(Context.ConnectionId, $"tenant:{tenantId}");
        await Groups.AddToGroupAsync(Context.ConnectionId, NotificationGroups.User(tenantId, userId));
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _connections.Forget(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}

/// <summary>The open <see cref="NotificationHub"/> connections, tagged with tenant and user, so a forced sign-out can close them.</summary>
public sealed class UserHubConnections
{
    private readonly ConcurrentDictionary<string, (Guid TenantId, Guid UserId, HubCallerContext Context)> _connections = new(StringComparer.Ordinal);

    public void Track(HubCallerContext context, Guid tenantId, Guid userId) =>
        _connections[context.ConnectionId] = (tenantId, userId, context);

    public void Forget(string connectionId) => _connections.TryRemove(connectionId, out _);

    public IReadOnlyList<HubCallerContext> ForUser(Guid tenantId, Guid userId) =>
        _connections.Values.Where(e => e.TenantId == tenantId && e.UserId == userId).Select(e => e.Context).ToList();
}

/// <summary>Forced sign-out: aborts the user's live hub connections in the tenant.</summary>
public sealed class HubUserSessionTerminator : IUserSessionTerminator
{
    private readonly UserHubConnections _connections;

    public HubUserSessionTerminator(UserHubConnections connections) => _connections = connections;

    public void EndLiveSessions(Guid tenantId, Guid userId)
    {
        foreach (var connection in _connections.ForUser(tenantId, userId))
            connection.Abort();
    }
}

/// <summary>
/// The hub connection a request came from: the client names its notification-hub connection in
/// <see cref="HeaderName"/> so tenant-wide pushes can skip the socket that caused them.
/// </summary>
public sealed class HubRequestOrigin : IRequestOrigin
{
    public const string HeaderName = "X-Alnerio-Hub-Connection";

    private readonly IHttpContextAccessor _http;

    public HubRequestOrigin(IHttpContextAccessor http) => _http = http;

    public string? HubConnectionId
    {
        get
        {
            var value = _http.HttpContext?.Request.Headers[HeaderName].ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
