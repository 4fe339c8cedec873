/*
 * Lists up to 1000 calculation types of the current tenant, ordered by SortOrder then NameAr, as
 * DTOs. Each DTO is flagged when any of the tenant's ticket calculations references that type.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Queries;

public record ListCalculationTypesQuery : IRequest<List<CalculationTypeDto>>;

public class ListCalculationTypesQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ListCalculationTypesQueryHandler> logger)
    : IRequestHandler<ListCalculationTypesQuery, List<CalculationTypeDto>>
{
    public async Task<List<CalculationTypeDto>> Handle(ListCalculationTypesQuery request, CancellationToken ct)
    {
        logger.LogInformation("Listing calculation types");

        // Inactive types are kept here, unlike the variant query. Take(1000) applies after
        // ordering, so types past that point in the order are left out.
        var entities = await db.CalculationTypes
            .AsNoTracking()
            .Where(c => c.TenantId == tenant.TenantId)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.NameAr)
            .Take(1000)
            .ToListAsync(ct);

        // Determine which calc types are referenced by any ticket
        var usedCalcTypeIds = await db.TicketCalculations
            .AsNoTracking()
            .Where(tc => tc.TenantId == tenant.TenantId)
            .Select(tc => tc.CalculationTypeId)
            .Distinct()
            .ToListAsync(ct);

        // A hash set makes each Contains check below constant time instead of one list scan per
        // type.
        var usedSet = usedCalcTypeIds.ToHashSet();

        // The used flag is true for a type when at least one ticket calculation of this tenant
        // points at it, and false for a type no ticket uses.
        return entities.Select(c => new CalculationTypeDto(
            c.Id, c.NameAr, c.NameEn, c.Method, c.Basis, c.Rate,
            c.IsTax, c.RoundingRule, c.SortOrder, c.IsActive, c.IsQuickAccess,
            c.MaxDiscountPercent, usedSet.Contains(c.Id), c.IsSurcharge
        )).ToList();
    }
}
