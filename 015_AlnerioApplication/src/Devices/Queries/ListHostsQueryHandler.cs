/*
 * Builds the tenant's list of device hosts by merging hosts currently live in the registry with
 * stored snapshots, plus a "server" entry, then fills in printer counts, discovered-device counts
 * and terminal names for each. A host is online only if the registry has it now; snapshots supply
 * platform, version and last-seen time. When a till is registered for this server machine, that
 * till is forced into the list and "server" is linked to it as the same machine.
 */
using System.Text.Json;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Application.Devices.Services;
using Alnerio.Domain.Printing;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Devices.Snapshots;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Devices.Queries;

public sealed class ListHostsQueryHandler : IRequestHandler<ListHostsQuery, IReadOnlyList<HostDto>>
{
    private readonly IDeviceHostRegistry _registry;
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IServerMachine _serverMachine;

    public ListHostsQueryHandler(
        IDeviceHostRegistry registry, ITenantDbContext db, ICurrentTenantService tenant,
        IServerMachine serverMachine)
    {
        _registry = registry;
        _db = db;
        _tenant = tenant;
        _serverMachine = serverMachine;
    }

    public async Task<IReadOnlyList<HostDto>> Handle(ListHostsQuery req, CancellationToken ct)
    {
        // Read once and reused per host at the end to decide IsOnline, so a host known only from a
        // snapshot reports offline.
        var live = _registry.AllForTenant(_tenant.TenantId);

        var snapshots = await _db.DeviceSnapshots
            .AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId)
            .ToListAsync(ct);

        // Printer counts per host: all printers by their host, active ones by
        // the host they run on (server-scoped printers count for the server).
        var printers = await _db.Printers
            .AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId)
            .Select(p => new { p.HostId, p.ScopedToServer, p.IsActive })
            .ToListAsync(ct);

        // Keys and lookups are both case-insensitive, so the ForPrinter key built from a host id
        // later finds these counts whatever the casing.
        var registeredCounts = printers
            .GroupBy(p => DeviceHostIds.ForPrinter(p.HostId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var activeCounts = printers
            .Where(p => p.IsActive)
            .GroupBy(p => DeviceHostIds.ForPrinter(p.ScopedToServer ? null : p.HostId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Case-insensitive set, so a live host and a snapshot whose ids differ only in casing
        // become a single entry.
        var hostIds = new HashSet<string>(live.Select(h => h.HostId), StringComparer.OrdinalIgnoreCase);
        hostIds.UnionWith(snapshots.Select(s => s.HostId));
        hostIds.Add("server"); // "server" is always accounted for, even offline

        // The till registered for this server machine, found by its MachineKey.
        var serverTill = await ServerMachineTill.FindAsync(_db, _tenant.TenantId, _serverMachine.MachineKey, ct);
        var serverTillHost = serverTill is not null ? DeviceHostIds.ForTerminal(serverTill.Id) : null;
        if (serverTillHost is not null)
        {
            // Removing first matters: the set ignores case, so a plain Add would keep whatever
            // spelling was already present instead of the canonical ForTerminal form.
            hostIds.RemoveWhere(id => string.Equals(id, serverTillHost, StringComparison.OrdinalIgnoreCase));
            hostIds.Add(serverTillHost);

            // With a server till present, "server" is only kept while it has
            // active printers of its own.
            if (!activeCounts.ContainsKey("server"))
            {
                hostIds.Remove("server");
            }
        }

        // Non-terminal ids such as "server" map to Guid.Empty and are filtered out, leaving only
        // terminal ids for the name lookup.
        var terminalIds = hostIds
            .Select(id => DeviceHostIds.IsTerminal(id, out var g) ? g : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();

        // One query fetches all needed names, instead of one query per host.
        var terminalNames = await _db.Terminals
            .AsNoTracking()
            .Where(t => terminalIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // OrderBy is stable, so hosts in the same group keep the HashSet's enumeration order,
        // which is not otherwise defined.
        return hostIds.Select(id =>
        {
            // Linear scan per host; if several snapshots match ignoring case, the first one is
            // used.
            var snap = snapshots.FirstOrDefault(s => string.Equals(s.HostId, id, StringComparison.OrdinalIgnoreCase));
            var discoveredCount = snap is null ? 0 : CountDiscoveredFromJson(snap.DiscoveredJson);
            var isOnline = live.Any(h => string.Equals(h.HostId, id, StringComparison.OrdinalIgnoreCase));

            var printerKey = DeviceHostIds.ForPrinter(id);
            var registeredCount = registeredCounts.TryGetValue(printerKey, out var rc) ? rc : 0;
            var activeCount = activeCounts.TryGetValue(printerKey, out var ac) ? ac : 0;

            var isServerTill = serverTillHost is not null
                && string.Equals(id, serverTillHost, StringComparison.OrdinalIgnoreCase);
            // DisplayNameOf falls back to the raw id when the id is not a terminal or the terminal
            // has no row.
            string name = id == "server" ? "Server (embedded)" : DisplayNameOf(id, terminalNames);

            return new HostDto(
                HostId: id,
                DisplayName: name,
                Platform: snap?.AgentPlatform ?? (id == "server" ? "embedded" : "unknown"),
                Version: snap?.AgentVersion!,
                IsOnline: isOnline,
                LastSeenUtc: snap?.CapturedAt,
                RegisteredPrinterCount: registeredCount,
                DiscoveredDeviceCount: discoveredCount,
                IsServerMachine: isServerTill,
                SameMachineAsHostId: id == "server" ? serverTillHost : null,
                ActivePrinterCount: activeCount);
        })
        // The till on the server machine sorts first, then "server" sharing
        // that machine, then everything else.
        .OrderBy(h => h.IsServerMachine ? 0 : h.SameMachineAsHostId is not null ? 1 : 2)
        .ToList();
    }

    private static string? DisplayNameOf(string hostId, Dictionary<Guid, string> terminalNames)
        => DeviceHostIds.IsTerminal(hostId, out var g) && terminalNames.TryGetValue(g, out var n) ? n : hostId;

    /// <summary>
    /// Counts the entries of a JSON array: "[{},{}]" gives 2. A non-array root makes GetArrayLength
    /// throw, and null or malformed text makes Parse throw; every such case is caught and gives 0.
    /// </summary>
    private static int CountDiscoveredFromJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetArrayLength();
        }
        catch
        {
            return 0;
        }
    }
}
