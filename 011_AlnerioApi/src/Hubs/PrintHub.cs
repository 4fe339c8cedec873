using System.Collections.Concurrent;
using System.Security.Claims;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Alnerio.Api.Hubs;

/// <summary>
/// Print-job feed: a caller joins one terminal's queue (<c>terminal:{tenantId}:{terminalId}</c>), as
/// <see cref="HubAccess.CanJoinPrintTerminal"/> allows.
/// </summary>
[Authorize]
public sealed class PrintHub : Hub<IPrintHubClient>
{
    // The connections that joined a terminal's queue (the print agents taking jobs), by tenant.
    private static readonly ConcurrentDictionary<string, string> AgentTenants = new(StringComparer.Ordinal);

    private readonly IPermissionResolver _permissions;

    public PrintHub(IPermissionResolver permissions) => _permissions = permissions;

    public async Task<bool> JoinTerminal(string terminalId)
    {
        var tenantId = HubAccess.ClaimGuid(Context.User, "tenant_id");
        if (tenantId is null) return false;

        // A user session names its till in terminal_id; a device host's own terminal is its host_id.
        var terminalClaim = Context.User?.FindFirst("terminal_id")?.Value ?? Context.User?.FindFirst("host_id")?.Value;
        var permissions = await HubAccess.PermissionsAsync(Context.User, _permissions, Context.ConnectionAborted);
        if (!HubAccess.CanJoinPrintTerminal(terminalClaim, terminalId, HubAccess.Has(permissions, "settings:manage")))
            return false;

        await Groups.AddToGroupAsync(Context.ConnectionId, $"terminal:{tenantId}:{terminalId.Trim()}");
        AgentTenants[Context.ConnectionId] = tenantId.Value.ToString();
        return true;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        AgentTenants.TryRemove(Context.ConnectionId, out _);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>Whether any print agent of the tenant is connected to this hub.</summary>
    public static bool IsAgentConnected(string tenantId) =>
        AgentTenants.Values.Any(t => string.Equals(t, tenantId, StringComparison.OrdinalIgnoreCase));
}
