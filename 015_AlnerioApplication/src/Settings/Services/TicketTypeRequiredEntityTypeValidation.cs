/*
 * Validates a tenant's list of entity type ids: an empty list passes, a duplicate or Guid.Empty
 * fails before any query, and otherwise one count query must find every id among the tenant's
 * entity types, with each failure throwing a DomainException carrying ErrorCode.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Services;

public static class TicketTypeRequiredEntityTypeValidation
{
    public const string ErrorCode = "TICKET_TYPE_ENTITY_TYPE_INVALID";

    public static async Task EnsureValidAsync(
        ITenantDbContext db,
        Guid tenantId,
        IReadOnlyList<Guid> entityTypeIds,
        CancellationToken ct)
    {
        if (entityTypeIds.Count == 0) return;

        var unique = entityTypeIds.ToHashSet();
        if (unique.Count != entityTypeIds.Count || unique.Contains(Guid.Empty))
            throw new DomainException(ErrorCode, "A required entity type is listed twice or is empty.");

        var ids = unique.ToList();
        var existingCount = await db.EntityTypes.AsNoTracking()
            .CountAsync(e => e.TenantId == tenantId && ids.Contains(e.Id), ct);
        // For ids {A, B} where only A belongs to this tenant, the count is 1, not 2, so this
        // throws.
        if (existingCount != ids.Count)
            throw new DomainException(ErrorCode, "A required entity type does not exist.");
    }
}
