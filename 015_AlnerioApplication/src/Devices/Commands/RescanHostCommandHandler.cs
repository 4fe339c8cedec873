using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Application.Devices.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Devices.Commands;

/// <summary>
/// Asks a connected host to rescan its devices and returns what it found. There are two ways
/// it finds the host:
/// 1) The till app for that host is connected right now, so its scan comes back live.
/// 2) No app is connected, but this server's machine is registered as that host. The server
///    host rescans, and the result is reported under the requested host id.
/// </summary>
public sealed class RescanHostCommandHandler(
    IDeviceHostRegistry registry,
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IServerMachine serverMachine)
    : IRequestHandler<RescanHostCommand, HostDiscoveredDto>
{
    // GetForTenant(HostId) is the multi-tenant-safe form. The registry is shared across
    // every tenant in the process, so the lookup is always scoped to the current tenant.
    public async Task<HostDiscoveredDto> Handle(RescanHostCommand req, CancellationToken ct)
    {
        // Case 1: the till app is connected right now, so the scan is live.
        var proxy = registry.GetForTenant(req.HostId, tenant.TenantId);
        // A null proxy means no till app for this tenant is connected under that id; it falls
        // through to the server path.
        if (proxy is not null)
            return await DeviceDiscovery.CaptureAsync(proxy, db, tenant.TenantId, ct);

        // Case 2: no app is connected, but this server's machine is that host.
        var server = registry.GetForTenant("server", tenant.TenantId);
        // The short-circuit skips the database check when no server host is connected for this
        // tenant.
        var isServer = server is not null &&
            await ServerMachineTill.IsHostAsync(db, tenant.TenantId, serverMachine.MachineKey, req.HostId, ct);

        // The result is relabelled with the requested host id, and SourceHostId records that the
        // server host did the scan.
        if (isServer)
            return await DeviceDiscovery.CaptureAsync(server!, db, tenant.TenantId, ct)
                       with { HostId = req.HostId, SourceHostId = "server" };

        // Neither path reaches the host: typed 404.
        throw new NotFoundException("DeviceHost", req.HostId);
    }
}
