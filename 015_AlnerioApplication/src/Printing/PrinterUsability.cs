/*
 * Works out whether a printer can be used, and if not, which reason code applies, by checking its
 * host and target against the connection targets that devices reported in their snapshots.
 * LoadAsync builds one DiscoveredTargets for a tenant from the snapshot JSON (read by
 * ParseTargets) and from the hosts of inactive terminals. ReasonFor then checks a printer against
 * it, returning null when the printer is usable. Host keys pass through DeviceHostIds.ForPrinter
 * and are compared ignoring case.
 */
using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Devices.Snapshots;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing;

public static class PrinterUsability
{
    public static async Task<DiscoveredTargets> LoadAsync(
        ITenantDbContext db,
        Guid tenantId,
        CancellationToken ct)
    {
        var snapshots = await db.DeviceSnapshots
            .AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .ToListAsync(ct);

        var revokedTerminalIds = await db.Terminals
            .AsNoTracking()
            .Where(t => t.TenantId == tenantId && !t.IsActive)
            .Select(t => t.Id)
            .ToListAsync(ct);

        // WithRevokedHosts returns a new instance that shares the same per-host dictionary.
        return DiscoveredTargets.From(snapshots).WithRevokedHosts(
            revokedTerminalIds.Select(DeviceHostIds.ForTerminal));
    }

    /// <summary>
    /// A printer scoped to the server is checked with a null host id, so its own HostId is ignored.
    /// </summary>
    public static string? ReasonFor(Printer printer, DiscoveredTargets discovered)
        => ReasonFor(
            printer.ScopedToServer ? null : printer.HostId,
            printer.ConnectionKind,
            printer.ConnectionTarget,
            printer.Name,
            printer.PrintMode,
            discovered,
            SeededSamplePrinters.HasSeededSignature(printer));

    public static string? ReasonFor(
        string? hostId,
        DeviceConnectionKind kind,
        string? connectionTarget,
        string? name,
        PrintMode printMode,
        DiscoveredTargets discovered,
        bool isSeededSample = false)
    {
        // Revocation is checked before print mode, so even a Local printer on an inactive terminal
        // gets HostRevoked.
        if (discovered.IsRevoked(hostId)) return PrinterUnusableReasons.HostRevoked;
        // Client-side (Local) printing skips queue checks entirely, so such a printer with no target is still
        // usable.
        if (printMode == PrintMode.Local) return null;

        if (PrintQueueNames.IsNetworkPath(connectionTarget)) return PrinterUnusableReasons.NetworkShare;

        var owner = DeviceHostIds.ForPrinter(hostId);
        // Hosts that are neither the server nor a terminal get no inventory check and count as
        // usable.
        if (!string.Equals(owner, DeviceHostIds.Server, StringComparison.OrdinalIgnoreCase)
            && !DeviceHostIds.IsTerminal(owner, out _))
            return null;

        var inventory = discovered.For(hostId);
        var target = connectionTarget?.Trim() ?? string.Empty;
        // With no target, the trimmed printer name acts as the queue name. Example: name " Kitchen
        // " with inventory {"kitchen"} gives null. If the host reported nothing, a named printer
        // passes, but a seeded sample or a nameless printer gets NoTarget.
        if (target.Length == 0)
        {
            var queueName = name?.Trim() ?? string.Empty;
            if (inventory is null)
                return isSeededSample || queueName.Length == 0 ? PrinterUnusableReasons.NoTarget : null;
            return queueName.Length > 0 && inventory.Contains(queueName) ? null : PrinterUnusableReasons.NoTarget;
        }

        // Network targets are never compared with the discovered inventory.
        if (kind == DeviceConnectionKind.Network) return null;

        // No inventory means the host reported no targets, so the target is accepted; otherwise it
        // must appear in the host's set.
        if (inventory is null || inventory.Contains(target)) return null;

        return PrinterUnusableReasons.NotDiscovered;
    }

    /// <summary>
    /// Holds the discovered target set for each host key, plus the set of revoked host keys.
    /// </summary>
    public sealed class DiscoveredTargets
    {
        public static readonly DiscoveredTargets None =
            new(new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase));

        private readonly Dictionary<string, HashSet<string>> _byHost;
        private readonly HashSet<string> _revokedHosts;

        public DiscoveredTargets(
            Dictionary<string, HashSet<string>> byHost,
            IEnumerable<string>? revokedHosts = null)
        {
            _byHost = byHost;
            // Revoked hosts match ignoring case; a null list means no host is revoked.
            _revokedHosts = new HashSet<string>(revokedHosts ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsRevoked(string? hostId) => _revokedHosts.Contains(DeviceHostIds.ForPrinter(hostId));

        public DiscoveredTargets WithRevokedHosts(IEnumerable<string> revokedHosts) => new(_byHost, revokedHosts);

        public IReadOnlySet<string>? For(string? hostId)
            => _byHost.TryGetValue(DeviceHostIds.ForPrinter(hostId), out var inventory) ? inventory : null;

        public static DiscoveredTargets From(IEnumerable<DeviceSnapshot> snapshots)
        {
            var byHost = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var snapshot in snapshots)
            {
                var discovered = ParseTargets(snapshot.DiscoveredJson);
                // A snapshot with no targets adds no entry, so For keeps returning null for a host
                // that reported nothing.
                if (discovered.Count == 0) continue;

                var host = DeviceHostIds.ForPrinter(snapshot.HostId);
                // Several snapshots for one host are merged into a single set.
                if (byHost.TryGetValue(host, out var existing))
                    existing.UnionWith(discovered);
                else
                    byHost[host] = discovered;
            }

            return new DiscoveredTargets(byHost);
        }
    }

    /// <summary>
    /// Expects a JSON array of objects and collects each string ConnectionTarget property, matching
    /// the property name ignoring case, trimming the value and skipping empty ones. Example:
    /// [{"connectionTarget":" P1 "},{"x":1},5] gives {"P1"}. A root that is not an array gives an
    /// empty set.
    /// </summary>
    public static HashSet<string> ParseTargets(string? json)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return targets;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return targets;

            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                foreach (var prop in element.EnumerateObject())
                {
                    if (!string.Equals(prop.Name, "ConnectionTarget", StringComparison.OrdinalIgnoreCase)) continue;
                    if (prop.Value.ValueKind != JsonValueKind.String) continue;
                    var value = prop.Value.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(value)) targets.Add(value);
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty set, dropping any targets already collected.
            targets.Clear();
        }

        return targets;
    }
}
