using System.Collections.Concurrent;
using Alnerio.Application.Devices.Services;
using Microsoft.AspNetCore.SignalR;

namespace Alnerio.Api.Devices;

/// <summary>
/// The open <see cref="Hubs.DeviceHub"/> sessions, keyed by connection id and
/// tagged with the tenant and host, so revoking a host can close its sockets.
/// </summary>
public sealed class DeviceHostConnections
{
    /// <summary>
    /// Connection ids are matched exactly, but host ids are matched case-insensitively in ForHost.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _connections = new(StringComparer.Ordinal);

    public void Track(HubCallerContext context, Guid tenantId, string hostId)
    {
        // Tracking a connection id again replaces its earlier entry instead of adding a second
        // one.
        _connections[context.ConnectionId] = new Entry(tenantId, hostId, context);
    }

    public void Forget(string connectionId)
    {
        _connections.TryRemove(connectionId, out _);
    }

    /// <summary>
    /// Returns a snapshot list, so connections can be forgotten while the caller iterates without
    /// changing the result.
    /// </summary>
    public IReadOnlyList<HubCallerContext> ForHost(Guid tenantId, string hostId)
    {
        return _connections.Values
            .Where(e => e.TenantId == tenantId
                && string.Equals(e.HostId, hostId, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Context)
            .ToList();
    }

    private sealed record Entry(Guid TenantId, string HostId, HubCallerContext Context);
}

/// <summary>
/// Revokes a device host: closes its relay channel and its agent socket.
/// </summary>
public sealed class DeviceHostRevoker : Application.Devices.Services.IDeviceHostRevoker
{
    /// <summary>
    /// How long the agent gets to read the revoked notice before the socket is
    /// aborted.
    /// </summary>
    private static readonly TimeSpan NoticeTimeout = TimeSpan.FromSeconds(2);

    private readonly Application.Devices.Services.IDeviceHostRegistry _registry;
    private readonly DeviceHostConnections _connections;
    private readonly IHubContext<Hubs.DeviceHub, Hubs.IDeviceHubClient> _hub;
    private readonly ILogger<DeviceHostRevoker> _logger;

    public DeviceHostRevoker(
        Application.Devices.Services.IDeviceHostRegistry registry,
        DeviceHostConnections connections,
        IHubContext<Hubs.DeviceHub, Hubs.IDeviceHubClient> hub,
        ILogger<DeviceHostRevoker> logger)
    {
        _registry = registry;
        _connections = connections;
        _hub = hub;
        _logger = logger;
    }

    public async Task RevokeAsync(Guid tenantId, string hostId, CancellationToken ct)
    {
        // Only remote agent hosts have a relay channel to close; other host kinds skip straight to
        // the socket step.
        if (_registry.GetForTenant(hostId, tenantId) is RemoteAgentDeviceHost host)
        {
            host.Close(_registry);
        }

        foreach (var connection in _connections.ForHost(tenantId, hostId))
        {
            // Deliver the reason first so the agent can tell a revoke from other closes.
            try
            {
                // The wait is capped at NoticeTimeout and ignores ct, so one unresponsive agent
                // delays the revoke by at most two seconds and a cancelled request still aborts
                // every socket.
                await _hub.Clients.Client(connection.ConnectionId)
                    .Revoked()
                    .WaitAsync(NoticeTimeout, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failed notice is only logged at debug level; the connection is aborted
                // regardless.
                _logger.LogDebug(ex,
                    "Device host {HostId}: the revoked notice was not delivered", hostId);
            }

            // Then end the connection.
            connection.Abort();
            _logger.LogInformation(
                "Device host {HostId} revoked; connection {ConnectionId} aborted",
                hostId, connection.ConnectionId);
        }
    }
}
