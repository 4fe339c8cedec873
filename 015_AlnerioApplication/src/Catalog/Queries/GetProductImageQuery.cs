/*
 * Defines the request for a product's image and the handler that answers it. The handler looks the
 * image up by product and current tenant, without change tracking, and returns the product id,
 * version, content type and a data URL built by the entity.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>Tenant-scoped product image as a data-URL. 404 NotFound when the product has no image.</summary>
public record GetProductImageQuery(Guid ProductId) : IRequest<ProductImageDto>;

public class GetProductImageQueryHandler : IRequestHandler<GetProductImageQuery, ProductImageDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    public GetProductImageQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<ProductImageDto> Handle(GetProductImageQuery request, CancellationToken ct)
    {
        // Tenant-scoped lookup.
        var entity = await _db.ProductImages.AsNoTracking()
            .FirstOrDefaultAsync(i => i.ProductId == request.ProductId && i.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(ProductImage), request.ProductId);
        // The data URL comes from the entity's own ToDataUrl; the version is passed on unchanged
        // next to it.
        return new ProductImageDto(entity.ProductId, entity.Version, entity.ContentType, entity.ToDataUrl());
    }
}
