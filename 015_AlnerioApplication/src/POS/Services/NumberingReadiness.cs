using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Whether a tenant's numbering series are usable for selling. <see cref="Sentinel"/> is the
/// receipt number a ticket carries while its series hasn't synced yet; a tenant whose tickets carry
/// it, or whose tickets file under a numerator it doesn't know, can't ring sales with them.
/// </summary>
public sealed class NumberingReadiness
{
    /// <summary>
    /// Starts with a control character so no number a series hands out can equal it; the check
    /// relies on that to tell unsynced tickets apart.
    /// </summary>
    public const string Sentinel = "\u001Fpending";

    /// <summary>
    /// The requirement key for the numbering check.
    /// </summary>
    public const string RequirementKey = "numbering";

    private readonly ITenantDbContext _db;

    public NumberingReadiness(ITenantDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// False if any of this tenant's tickets still carry <see cref="Sentinel"/> as their display
    /// number, or file under a numerator the tenant doesn't have — either way the tenant can't ring
    /// sales. The answer is read from the database.
    /// </summary>
    public async Task<bool> IsUsableAsync(Guid tenantId, CancellationToken ct = default)
    {
        // The sentinel check runs first because it is one cheap query; when it hits, the numerator
        // lookup is skipped.
        if (await _db.Tickets.AsNoTracking()
            .AnyAsync(t => t.TenantId == tenantId && t.DisplayNumber == Sentinel, ct))
        {
            return false;
        }

        // Ids are pulled into memory so the next query can test membership against them; an empty
        // list makes every ticket of the tenant count as unknown.
        var knownNumerators = await _db.TicketNumerators.AsNoTracking()
            .Where(n => n.TenantId == tenantId)
            .Select(n => n.Id)
            .ToListAsync(ct);

        return !await _db.Tickets.AsNoTracking()
            .AnyAsync(t => t.TenantId == tenantId && !knownNumerators.Contains(t.TicketNumeratorId), ct);
    }
}
