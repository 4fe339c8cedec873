/*
 * Loads a product's modifier groups for the current tenant, attaches each group's active
 * modifiers, and returns them as DTOs. Groups are read first, ordered by SortOrder. Their ids then
 * drive a single second query for modifiers, which are grouped in memory by group id. Both queries
 * filter on the current tenant id and read without change tracking.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// Get all modifier groups and modifiers for a product.
/// </summary>
public record GetProductModifiersQuery(Guid ProductId)
    : IRequest<List<ModifierGroupDto>>;

public class GetProductModifiersQueryHandler : IRequestHandler<GetProductModifiersQuery, List<ModifierGroupDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetProductModifiersQueryHandler> _logger;

    public GetProductModifiersQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetProductModifiersQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<ModifierGroupDto>> Handle(GetProductModifiersQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting modifiers for product {ProductId}", request.ProductId);

        var groups = await _db.ProductModifierGroups
            .AsNoTracking()
            .Where(g => g.ProductId == request.ProductId && g.TenantId == _tenant.TenantId)
            .OrderBy(g => g.SortOrder)
            .ToListAsync(ct);

        // Returning early skips the modifier query when there are no group ids to match.
        if (groups.Count == 0)
            return [];

        var groupIds = groups.Select(g => g.Id).ToList();

        // Inactive modifiers are filtered out here, so the IsActive value copied into each
        // ModifierDto is always true.
        var modifiers = await _db.ProductModifiers
            .AsNoTracking()
            .Where(m => groupIds.Contains(m.ModifierGroupId) && m.TenantId == _tenant.TenantId && m.IsActive)
            .OrderBy(m => m.SortOrder)
            .ToListAsync(ct);

        // A lookup yields an empty sequence for a key with no entries, so a group without active
        // modifiers gets an empty list. Each key keeps the SortOrder from the query.
        var modifiersByGroup = modifiers.ToLookup(m => m.ModifierGroupId);

        return groups.Select(g => new ModifierGroupDto(
            g.Id,
            g.NameAr,
            g.NameEn,
            g.IsRequired,
            g.AllowMultiple,
            g.MinSelections,
            g.MaxSelections,
            g.SortOrder,
            modifiersByGroup[g.Id].Select(m => new ModifierDto(
                m.Id,
                m.NameAr,
                m.NameEn,
                m.PriceAdjustment,
                m.IsActive,
                m.SortOrder
            )).ToList()
        )).ToList();
    }
}
