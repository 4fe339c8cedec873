using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Commands;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Devices.Services;

/// <summary>This machine's Till lineage: resolves the active Till whose deterministic Id belongs to
/// this machine.</summary>
public static class ServerMachineTill
{
    /// <summary>
    /// Caps the walk so a long chain of inactive Tills cannot loop forever.
    /// </summary>
    private const int MaxGenerations = 1000;

    public static async Task<bool> IsHostAsync(ITenantDbContext db, Guid tenantId, string machineKey, string hostId, CancellationToken ct)
    {
        // A host id that does not name a terminal can never be this machine's till.
        if (!DeviceHostIds.IsTerminal(hostId, out var terminalId)) return false;
        var till = await FindAsync(db, tenantId, machineKey, ct);
        return till is not null && till.Id == terminalId;
    }

    /// <summary>The active Till whose deterministic Id is this machine's, or <see langword="null"/>.
    /// Walks generations 0→N; one query fetches every Till of the tenant. A generation with no Till
    /// stops the walk.</summary>
    public static async Task<Terminal?> FindAsync(ITenantDbContext db, Guid tenantId, string machineKey, CancellationToken ct)
    {
        // A blank machine key has no till lineage, so null is returned without a query.
        if (string.IsNullOrWhiteSpace(machineKey)) return null;
        var byId = await db.Terminals.AsNoTracking()
            .Where(t => t.TenantId == tenantId)
            .ToDictionaryAsync(t => t.Id, ct);
        for (var generation = 0; generation < MaxGenerations; generation++)
        {
            var id = LocalTerminalId.For(tenantId, machineKey, generation);
            // Generations are contiguous: the first missing Id ends the search even if later ones
            // exist.
            if (!byId.TryGetValue(id, out var t)) return null;
            // Inactive generations are skipped, so the first active one wins; after MaxGenerations
            // the result is null.
            if (t.IsActive) return t;
        }
        return null;
    }
}
