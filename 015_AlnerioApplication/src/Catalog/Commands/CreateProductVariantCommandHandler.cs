/*
 * Adds a variant to a product owned by the current tenant. It loads only the product's id and type
 * without tracking, rejects products whose type is not Variant, builds the variant through the
 * domain factory, saves it, and maps the entity to a DTO.
 */
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Common;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public class CreateProductVariantCommandHandler : IRequestHandler<CreateProductVariantCommand, ProductVariantDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public CreateProductVariantCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant; _db = db;
    }

    public async Task<ProductVariantDto> Handle(CreateProductVariantCommand request, CancellationToken ct)
    {
        // Filtering by tenant as well as id means a product id from another tenant raises
        // NotFoundException, exactly like a missing one.
        var productInfo = await _db.Products.AsNoTracking()
            .Where(p => p.Id == request.ProductId && p.TenantId == _tenant.TenantId)
            .Select(p => new { p.Id, p.ProductType })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Domain.Catalog.Aggregates.Product), request.ProductId);

        if (productInfo.ProductType != Domain.Catalog.Enums.ProductType.Variant)
            throw new DomainException("NOT_VARIANT_PRODUCT", "Only variant products can have variants.");

        var variant = ProductVariantEntity.Create(
            request.ProductId, request.NameAr, request.NameEn,
            request.Price, request.Barcode, request.SortOrder);

        _db.ProductVariants.Add(variant);
        await _db.SaveChangesAsync(ct);

        // The DTO is read from the entity after saving, so values set by the factory or the save,
        // such as Id and IsActive, reach the caller.
        return new ProductVariantDto(variant.Id, variant.NameAr, variant.NameEn,
            variant.Price, variant.Barcode, variant.IsActive, variant.SortOrder);
    }
}
