/*
 * Returns the devices discovered for a host in the current tenant. Handle first reads the
 * requested host's own result. If that has no capture time and ServerMachineTill.IsHostAsync
 * accepts the tenant, machine key and host id, it reads the "server" result instead. ReadAsync
 * prefers a stored snapshot, falls back to a live capture through the registry, and otherwise
 * returns an empty result. DateTime.MinValue serves as the "nothing found" marker.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Application.Devices.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Devices.Snapshots;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Devices.Queries;

public sealed class GetDiscoveredDevicesQueryHandler
    : IRequestHandler<GetDiscoveredDevicesQuery, HostDiscoveredDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IDeviceHostRegistry _registry;
    private readonly IServerMachine _serverMachine;

    public GetDiscoveredDevicesQueryHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IDeviceHostRegistry registry,
        IServerMachine serverMachine)
    {
        _db = db;
        _tenant = tenant;
        _registry = registry;
        _serverMachine = serverMachine;
    }

    public async Task<HostDiscoveredDto> Handle(
        GetDiscoveredDevicesQuery req,
        CancellationToken ct)
    {
        // 1. Das eigene Gerät.
        HostDiscoveredDto own = await ReadAsync(req.HostId, ct);
        // Any real capture time wins at once; MinValue means ReadAsync found neither a snapshot
        // nor a reachable host.
        if (own.CapturedAtUtc != DateTime.MinValue)
            return own;

        // 2. Das Host-Gerät dieser Maschine → Snapshot des Server-Devices.
        if (await ServerMachineTill.IsHostAsync(
            _db, _tenant.TenantId, _serverMachine.MachineKey, req.HostId, ct))
        {
            HostDiscoveredDto server = await ReadAsync("server", ct);
            if (server.CapturedAtUtc != DateTime.MinValue)
                return server with { HostId = req.HostId, SourceHostId = "server" };
        }

        // Still the empty result, but keyed to the requested host id.
        return own;
    }

    /// <summary>
    /// Snapshot aus der DB, sonst frische Erfassung über den verbundenen Host;
    /// kein Host oder nicht erreichbar → leer.
    /// </summary>
    private async Task<HostDiscoveredDto> ReadAsync(string hostId, CancellationToken ct)
    {
        // Filtering by tenant as well as host id keeps a same-named host of another tenant from
        // matching.
        DeviceSnapshot? snapshot = await _db.DeviceSnapshots.AsNoTracking()
            .FirstOrDefaultAsync(s => s.TenantId == _tenant.TenantId && s.HostId == hostId, ct);
        if (snapshot is null)
        {
            var host = _registry.GetForTenant(hostId, _tenant.TenantId);
            if (host is not null)
            {
                try
                {
                    return await DeviceDiscovery.CaptureAsync(host, _db, _tenant.TenantId, ct);
                }
                catch (DomainException ex) when (ex.Code == "HOST_UNREACHABLE")
                {
                    // nicht erreichbar → leer
                }
            }

            return new HostDiscoveredDto(hostId, DateTime.MinValue, Array.Empty<DiscoveredDeviceDto>());
        }

        IReadOnlyList<Alnerio.Devices.Abstractions.DiscoveredDevice> devices =
            JsonSerializer.Deserialize<IReadOnlyList<Alnerio.Devices.Abstractions.DiscoveredDevice>>(
                snapshot.DiscoveredJson) ?? Array.Empty<Alnerio.Devices.Abstractions.DiscoveredDevice>();
        return new HostDiscoveredDto(hostId, snapshot.CapturedAt, DeviceDiscovery.ToDtos(devices));
    }
}
