/*
 * Returns the active variants of one product for the current tenant as DTOs, ordered by SortOrder.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Queries;

public record GetProductVariantsQuery(Guid ProductId) : IRequest<List<ProductVariantDto>>;

public class GetProductVariantsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    : IRequestHandler<GetProductVariantsQuery, List<ProductVariantDto>>
{
    public async Task<List<ProductVariantDto>> Handle(GetProductVariantsQuery request, CancellationToken ct)
    {
        // Rows of other tenants and inactive rows are dropped in the database query, so an unknown
        // product id yields an empty list, not an error.
        var entities = await db.ProductVariants
            .AsNoTracking()
            .Where(v => v.ProductId == request.ProductId
                        && v.TenantId == tenant.TenantId
                        && v.IsActive)
            .OrderBy(v => v.SortOrder)
            .ToListAsync(ct);

        // Mapping runs in memory after loading, and the filter admits only active rows, so
        // IsActive is true in every DTO.
        return entities.Select(v => new ProductVariantDto(
            v.Id, v.NameAr, v.NameEn, v.Price,
            v.Barcode, v.IsActive, v.SortOrder
        )).ToList();
    }
}
