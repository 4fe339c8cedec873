using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Read-only access to a ticket type's resource requirements (§9.15). Shared by
/// the RequirementGuard behaviors and the stocker requirements portal so the two
/// never disagree about what a type requires; the create path and the vendor
/// portal write <c>TicketTypeRequiredEntityType</c> directly under their own
/// guards / accounting (product decision, 2026-08-03).
/// </summary>
public static class TicketTypeRequiredEntities
{
    /// <summary>
    /// The entity-type Ids a ticket type requires, ordered by its configured
    /// SortOrder. AsNoTracking — the caller never mutates these rows.
    /// </summary>
    public static async Task<IReadOnlyList<Guid>> LoadIdsAsync(
        ITenantDbContext db,
        Guid ticketTypeId,
        CancellationToken ct)
    {
        // Order follows SortOrder, so callers can rely on position; rows sharing a SortOrder come
        // back in no fixed order. An unknown or unconfigured type yields an empty list rather than
        // an error.
        return await db.TicketTypeRequiredEntityTypes
            .AsNoTracking()
            .Where(r => r.TicketTypeId == ticketTypeId)
            .OrderBy(r => r.SortOrder)
            .Select(r => r.EntityTypeId)
            .ToListAsync(ct);
    }
}
