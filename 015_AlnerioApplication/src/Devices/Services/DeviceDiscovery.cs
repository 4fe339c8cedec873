/*
 * Asks a device host to list its devices under a timeout, stores the result as a JSON snapshot for
 * each tenant and host, and returns it as DTOs. CaptureAsync calls StoreSnapshotAsync, which
 * upserts the single (TenantId, HostId) row and recovers when a concurrent insert wins. ToDtos
 * maps the raw devices for callers.
 */
using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Common;
using Alnerio.Domain.Devices.Snapshots;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Devices.Services;

public static class DeviceDiscovery
{
    public static async Task<HostDiscoveredDto> CaptureAsync(
        IDeviceHost host, ITenantDbContext db, Guid tenantId, CancellationToken ct, TimeSpan? timeout = null)
    {
        IReadOnlyList<DiscoveredDevice> discovered;
        // The token is linked so the caller's token still cancels, while the timeout (ten seconds
        // unless given) cancels only the enumeration.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));
        // A failure, including the timeout, becomes HOST_UNREACHABLE; if the caller itself
        // cancelled, the original exception propagates.
        try { discovered = await host.EnumerateAsync(timeoutCts.Token); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Host unreachable ⇒ no snapshot stored.
            throw new DomainException("HOST_UNREACHABLE", "The print host did not answer. Check that the till app is open and connected, then try again.", ex);
        }

        // The host with id "server" is stored with the platform "embedded". Other hosts get no
        // platform, and no version is recorded on this path.
        await StoreSnapshotAsync(db, tenantId, host.HostId, discovered, host.HostId == "server" ? "embedded" : null, null, ct);
        return new HostDiscoveredDto(host.HostId, DateTime.UtcNow, ToDtos(discovered), null);
    }

    public static async Task StoreSnapshotAsync(ITenantDbContext db, Guid tenantId, string hostId,
        IReadOnlyList<DiscoveredDevice> discovered, string? platform, string? version, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(discovered);
        var existing = await db.DeviceSnapshots.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.HostId == hostId, ct);
        // An existing row is updated in place and saved, so the tenant and host keep one snapshot.
        if (existing is not null) { existing.UpdateSnapshot(json, platform, version); await db.SaveChangesAsync(ct); return; }
        var addNew = DeviceSnapshot.Capture(tenantId, hostId, json, platform, version);
        db.DeviceSnapshots.Add(addNew);
        try { await db.SaveChangesAsync(ct); return; }
        catch (DbUpdateException)
        {
            // Lost an upsert race on the (TenantId, HostId) row: detach this instance's INSERT
            // and refresh the row that won instead of dropping the write.
            db.Entry(addNew).State = EntityState.Detached;
            var winner = await db.DeviceSnapshots.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.HostId == hostId, ct);
            // If no row is found even after the failed insert, the original DbUpdateException is
            // rethrown.
            if (winner is null) throw;
            winner.UpdateSnapshot(json, platform, version);
        }
        // Persist the winner's update.
        await db.SaveChangesAsync(ct);
    }

    public static List<DiscoveredDeviceDto> ToDtos(IEnumerable<DiscoveredDevice> devices)
        => devices.Select(d => new DiscoveredDeviceDto(d.ProbedKind, d.Connection.ToString(), d.ConnectionTarget, d.VendorName, d.ModelName,
            d.Hints.ToDictionary(kv => kv.Key, kv => kv.Value))).ToList();
}
