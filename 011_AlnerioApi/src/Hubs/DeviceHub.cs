using Alnerio.Api.Devices;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Devices.Abstractions;
using Alnerio.Devices.Abstractions.Remote;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Hubs;

/// <summary>
/// The On-Site-Agent's endpoint for device traffic (spec 1.32). A channel
/// tenant's host is not reachable over the inbound listener, so the agent makes
/// the connection; the server sends <see cref="IDeviceHubClient.DeviceCommand"/>
/// messages down it and the agent sends its results back up, all through this
/// one hub.
///
/// <para>Authorization runs on the transport. <c>DeviceHost</c> requires the
/// claims the host token carries (spec 1.32D). The tenant comes from its
/// own claim and the host is the one named by its <c>host_id</c> claim, and left
/// free to name no other: a token names one host, one host runs in one service,
/// so a second connection under the same id is the host reconnecting, and the
/// one already connected lost its link and must be the one given away. A host's
/// links are remembered apart by tenant and host (spec 1.32F review).</para>
///
/// <para>A token keeps working after its terminal is deactivated (spec 1.32C),
/// so every connection is checked against the terminal again, through the tenant
/// database, and one caught out by a deactivation is refused.</para>
/// </summary>
[Authorize(Policy = "DeviceHost")]
public class DeviceHub : Hub<IDeviceHubClient>
{
    /// <summary>
    /// The shortest gap between two Hellos that a host is heard on; a repeat
    /// arriving sooner on the same connection is ignored.
    /// </summary>
    public static readonly TimeSpan HelloMinInterval = TimeSpan.FromSeconds(10);

    public const int MaxResultErrorCodeLength = 64;
    public const int MaxResultErrorDetailLength = 1000;

    private readonly IDeviceHostRegistry _registry;
    private readonly IHubContext<DeviceHub, IDeviceHubClient> _hubContext;
    private readonly HostCallbacks _callbacks;
    private readonly DeviceHostConnections _connections;
    private readonly ITenantConnectionResolver _connectionResolver;
    private readonly ITenantDbContextFactory _dbFactory;
    private readonly ILogger<DeviceHub> _logger;
    private readonly Alnerio.Application.Printing.Dispatch.RemoteLateVerdicts? _lateVerdicts;

    private const string HostItemKey = "device.host";
    private const string LastHelloItemKey = "device.lastHello";

    public DeviceHub(
        IDeviceHostRegistry registry,
        IHubContext<DeviceHub, IDeviceHubClient> hubContext,
        HostCallbacks callbacks,
        DeviceHostConnections connections,
        ITenantConnectionResolver connectionResolver,
        ITenantDbContextFactory dbFactory,
        ILogger<DeviceHub> logger,
        Alnerio.Application.Printing.Dispatch.RemoteLateVerdicts? lateVerdicts = null)
    {
        _registry = registry;
        _hubContext = hubContext;
        _callbacks = callbacks;
        _connections = connections;
        _connectionResolver = connectionResolver;
        _dbFactory = dbFactory;
        _logger = logger;
        _lateVerdicts = lateVerdicts;
    }

    public override async Task OnConnectedAsync()
    {
        var tenantId = HubAccess.ClaimGuid(Context.User, "tenant_id");
        var hostId = Context.User?.FindFirst("host_id")?.Value;

        if (!tenantId.HasValue || !DeviceHostIds.IsTerminal(hostId, out var terminalId))
        {
            _logger.LogWarning("Device hub: connection without tenant/terminal host claims refused");
            Context.Abort();
            return;
        }

        // A connection is remembered from the moment it lands, and before any
        // check of its own, so a refusal still takes its own connection down
        // with the state it built and a newer one still supersedes it.
        _connections.Track(Context, tenantId.Value, hostId!);

        try
        {
            // The terminal may have been deactivated since the token was issued:
            // a revoked host must be refused rather than handed work (1.32C).
            if (!await TerminalIsActiveAsync(tenantId.Value, terminalId, Context.ConnectionAborted))
            {
                _logger.LogWarning("Device hub: host {HostId} refused, its terminal is revoked or gone", hostId);
                Refuse();
                return;
            }

            // Register BEFORE the connection is confirmed, so the agent's
            // restore call cannot race registration and find no host.
            var host = new RemoteAgentDeviceHost(hostId!, tenantId.Value, Context.ConnectionId, _hubContext, _callbacks, null, _lateVerdicts);
            Context.Items[HostItemKey] = host;
            _registry.Register(host);

            // The cancellation is checked only after Register, so an abort that lands between the
            // check and the registration is still seen here; checked earlier, the host could be
            // registered on a connection whose disconnect has already run.
            if (Context.ConnectionAborted.IsCancellationRequested)
            {
                // The transport dropped inside the check, and there is no
                // disconnect left to take the registration away, so it is
                // removed here: it must never sit in the registry on a dead
                // connection, and a later claim must not be pushed to it.
                host.Close(_registry);
                _connections.Forget(Context.ConnectionId);
                return;
            }

            AbortSupersededConnections(tenantId.Value, hostId!);

            var transport = Context.Features
                .Get<Microsoft.AspNetCore.Http.Connections.Features.IHttpTransportFeature>()?.TransportType;
            _logger.LogInformation("Device host {HostId} connected for tenant {TenantId} over {Transport}", hostId, tenantId, transport);
        }
        catch (Exception ex)
        {
            // A check that could not run decides for the host: a closed
            // connection cannot be dispatched to, and a refused reconnect is
            // retried, where an admitted one with nothing behind it fails every
            // device command for good (spec 1.32F review).
            _logger.LogWarning(ex, "Device hub: host {HostId} could not be checked; connection refused", hostId);
            // The host is only in Items once registration was reached, so a failure inside the
            // terminal check has nothing to close, and one after it closes what it registered.
            if (Context.Items.TryGetValue(HostItemKey, out var raw)
                && raw is RemoteAgentDeviceHost started)
            {
                started.Close(_registry);
            }
            Refuse();
            return;
        }

        await base.OnConnectedAsync();
    }

    /// <summary>
    /// Takes a host out of service after the checks above: its connection is
    /// forgotten and aborted, so the agent reconnects and is checked again.
    /// </summary>
    private void Refuse()
    {
        _connections.Forget(Context.ConnectionId);
        Context.Abort();
    }

    /// <summary>
    /// Drops every other connection of the same host, the moment this one is
    /// admitted, so a dead link gives way without waiting on the transport.
    /// <para>Only after the terminal check, and never inside the failure path
    /// above: an agent under a revoked token would otherwise be kicked off its
    /// terminal's live connection and turn away from its reconnects (spec 1.32F
    /// review).</para>
    /// </summary>
    private void AbortSupersededConnections(Guid tenantId, string hostId)
    {
        // Every tracked connection of this tenant and host, the caller's own included, is aborted
        // except the caller's, so exactly one live link per host survives an admission. A
        // connection still inside its own terminal check is aborted too, and is refused when it
        // registers.
        foreach (var other in _connections.ForHost(tenantId, hostId))
        {
            if (other.ConnectionId == Context.ConnectionId)
                continue;

            _logger.LogInformation("Device host {HostId}: connection {ConnectionId} superseded, aborting it", hostId, other.ConnectionId);
            other.Abort();
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Forgetting runs for every disconnect, refused connections included. A second Forget
        // after Refuse must be harmless, since Refuse already forgot this id.
        _connections.Forget(Context.ConnectionId);

        if (Context.Items.TryGetValue(HostItemKey, out var raw) && raw is RemoteAgentDeviceHost host)
        {
            host.Close(_registry);
            _logger.LogInformation("Device host {HostId} disconnected", host.HostId);
        }

        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>The agent announces its machine and the devices it found (spec 1.32D).</summary>
    public async Task Hello(HostHello hello)
    {
        if (!TryGetHost(out var host) || hello is null) return;

        // The host, not the agent, decides how often it is heard from: each
        // Hello is a snapshot write, a terminal read and a write of its own
        // (spec 1.32F review).
        var now = Environment.TickCount64;
        // TickCount64 is monotonic, so a wall-clock change cannot open or close the window. The
        // stamp lives in Items, so the limit is per connection: a reconnect is heard at once.
        if (Context.Items.TryGetValue(LastHelloItemKey, out var last)
            && last is long lastMs && now - lastMs < (long)HelloMinInterval.TotalMilliseconds)
        {
            _logger.LogDebug("Device host {HostId}: repeat Hello ignored", host.HostId);
            return;
        }
        // The stamp is written before the database work, so a Hello whose write fails still holds
        // the next one off for the full interval.
        Context.Items[LastHelloItemKey] = now;

        var ct = Context.ConnectionAborted;
        var platform = Clip(hello.Platform, 20);
        var version = Clip(hello.Version, 40);

        await WithTenantDbAsync(host.TenantId, ct, async db =>
        {
            var discovered = hello.Discovered ?? Array.Empty<DiscoveredDevice>();
            await DeviceDiscovery.StoreSnapshotAsync(db, host.TenantId, host.HostId, discovered, platform, version, ct);

            // Record the reported build on the terminal so remote update
            // eligibility (spec 1.34) can tell a machine that has been updated
            // from one that has not. The host id names its terminal with no
            // lookup, same as the snapshot above.
            if (DeviceHostIds.IsTerminal(host.HostId, out var terminalId))
            {
                var terminal = await db.Terminals.FirstOrDefaultAsync(
                    t => t.Id == terminalId && t.TenantId == host.TenantId, ct);
                if (terminal is not null)
                {
                    // The raw version goes to the terminal, not the 40-character clip stored with
                    // the snapshot, so the domain decides what it accepts. A null version becomes
                    // an empty string and lands in the Touch path if rejected.
                    try { terminal.ReportVersion(hello.Version ?? string.Empty); }
                    catch (Alnerio.Domain.Common.DomainException)
                    {
                        // An unstampable version leaves alnerio/minor/patch from
                        // the last good report; a seen host is still a seen host.
                        terminal.Touch();
                    }
                    await db.SaveChangesAsync(ct);
                }
            }
        });
    }

    /// <summary>Transport-returned result of a buffered command. See 1.32H.</summary>
    public Task ExecuteResult(Guid correlationId, DeviceExecuteResult result)
    {
        // Error text from the agent is trimmed before it reaches the waiting caller: a blank code
        // becomes null, and a 1500-character detail is cut to 1000.
        if (TryGetHost(out var host) && result is not null)
            host.Complete(correlationId, result with { ErrorCode = Clip(result.ErrorCode, MaxResultErrorCodeLength), ErrorDetail = Clip(result.ErrorDetail, MaxResultErrorDetailLength) });
        return Task.CompletedTask;
    }

    /// <summary>Transport-returned result of an encoding command. See 1.32H.</summary>
    public Task TestResult(Guid correlationId, DeviceTestResult result)
    {
        if (TryGetHost(out var host) && result is not null)
            host.Complete(correlationId, result with { ErrorCode = Clip(result.ErrorCode, MaxResultErrorCodeLength), ErrorDetail = Clip(result.ErrorDetail, MaxResultErrorDetailLength) });
        return Task.CompletedTask;
    }

    /// <summary>Transport-returned result of a scan. See 1.32H.</summary>
    public Task EnumerateResult(Guid correlationId, List<DiscoveredDevice> devices)
    {
        // A null device list completes the scan as empty rather than leaving the caller waiting on
        // a result that never comes.
        if (TryGetHost(out var host))
            host.Complete(correlationId, devices ?? new List<DiscoveredDevice>());
        return Task.CompletedTask;
    }

    private bool TryGetHost(out RemoteAgentDeviceHost host)
    {
        if (Context.Items.TryGetValue(HostItemKey, out var raw) && raw is RemoteAgentDeviceHost h)
        {
            host = h;
            return true;
        }
        host = null!;
        return false;
    }

    private async Task<bool> TerminalIsActiveAsync(Guid tenantId, Guid terminalId, CancellationToken ct)
    {
        // This stays false when no row matches, so a terminal that is missing, inactive or under
        // another tenant is refused the same way.
        var active = false;
        await WithTenantDbAsync(tenantId, ct, async db =>
        {
            // The tenant is matched as well as the id, so a token naming another tenant's terminal
            // finds no row.
            active = await db.Terminals.AsNoTracking()
                .AnyAsync(t => t.Id == terminalId && t.TenantId == tenantId && t.IsActive, ct);
        });
        return active;
    }

    private async Task WithTenantDbAsync(Guid tenantId, CancellationToken ct, Func<ITenantDbContext, Task> work)
    {
        var connectionString = await _connectionResolver.ResolveAsync(tenantId, ct);
        var db = _dbFactory.Create(connectionString);
        try
        {
            await work(db);
        }
        finally
        {
            // The context is disposed on every path, including a throwing or cancelled query,
            // because each call builds its own from the resolved connection string.
            if (db is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync();
            else if (db is IDisposable disposable)
                disposable.Dispose();
        }
    }

    /// <summary>
    /// Whitespace-only input becomes null rather than an empty string, so an empty error code or
    /// platform is never stored. For example, "abcdef" with a max of 4 becomes "abcd".
    /// </summary>
    private static string? Clip(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null
           : value.Length <= max ? value
           : value[..max];
}

/// <summary>
/// A hub caller's group memberships, for the pure half of the policy.
/// <para>A terminal sees only its own printer queue; a KDS station only its own
/// branch; a tenant operator sees everything. Whether a caller may join a group
/// name it asks for is decided here, with no hub or database behind it, so it
/// can be table-tested value by value (spec 1.23v5, 1.28).</para>
/// </summary>
public static class HubAccess
{
    /// <summary>
    /// A caller holding <c>settings:manage</c> joins any terminal's queue. A
    /// terminal host's own claim is the terminal its host belongs to, and joins
    /// its own queue only; admitting every token-holding host would have given
    /// any device a feed of every other terminal's items (spec 1.23v5 review).
    /// </summary>
    public static bool CanJoinPrintTerminal(string? terminalClaim, string requestedTerminalId, bool hasSettingsManage)
    {
        // A blank request is refused before the permission check, so even settings:manage cannot
        // join a nameless queue.
        if (string.IsNullOrWhiteSpace(requestedTerminalId)) return false;
        if (hasSettingsManage) return true;
        // A host with no terminal claim never matches, even against a blank request. The
        // comparison ignores case, so the same GUID in either case is the same terminal.
        return !string.IsNullOrWhiteSpace(terminalClaim)
            && string.Equals(terminalClaim, requestedTerminalId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <c>kds:manage</c> alone unlocks every station. <c>kds:view</c> limits to
    /// the caller's own branch. Any other caller, or a caller with no branch,
    /// joins nothing.
    /// </summary>
    public static bool CanJoinKdsStation(IReadOnlyCollection<string> permissions, Guid? callerBranchId, Guid? stationBranchId)
    {
        // A station with no branch is refused before permissions are read, so kds:manage cannot
        // reach it either.
        if (stationBranchId is null) return false;
        if (Has(permissions, "kds:manage")) return true;
        if (!Has(permissions, "kds:view")) return false;
        // The branch must be known on both sides; a kds:view caller with no branch joins no
        // station.
        return callerBranchId is not null && callerBranchId.Value == stationBranchId.Value;
    }

    /// <summary>
    /// The same rule for joining a whole branch rather than one station.
    /// </summary>
    public static bool CanJoinKdsBranch(IReadOnlyCollection<string> permissions, Guid? callerBranchId, Guid requestedBranchId)
    {
        if (Has(permissions, "kds:manage")) return true;
        if (!Has(permissions, "kds:view")) return false;
        return callerBranchId is not null && callerBranchId.Value == requestedBranchId;
    }

    public static bool Has(IReadOnlyCollection<string> permissions, string permission)
        => permissions.Contains("*") || permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);

    // Claim vocabulary: tenant_id, name identifier.
    internal static Guid? ClaimGuid(System.Security.Claims.ClaimsPrincipal? user, string claimType)
        => Guid.TryParse(user?.FindFirst(claimType)?.Value, out var id) ? id : null;

    internal static async Task<IReadOnlyCollection<string>> PermissionsAsync(
        System.Security.Claims.ClaimsPrincipal? user,
        IPermissionResolver resolver,
        CancellationToken ct)
    {
        var tenantId = ClaimGuid(user, "tenant_id");
        var userId = ClaimGuid(user, System.Security.Claims.ClaimTypes.NameIdentifier);
        // A caller missing either claim, or holding one that is not a GUID, gets no permissions
        // rather than an error, and every check above then refuses it.
        if (tenantId is null || userId is null) return Array.Empty<string>();

        var permissions = await resolver.ResolveAsync(tenantId.Value, userId.Value, ct);
        // The resolved set is copied into a list, so later checks do not depend on the resolver's
        // collection.
        return permissions.Permissions.ToList();
    }
}
