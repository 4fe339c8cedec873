/*
 * Validates and handles a request to set a product's image. The validator requires a product id
 * and non-empty image data. The handler confirms the product belongs to the current tenant, parses
 * the image data into a MIME type and bytes, then creates the product's image or replaces the
 * existing one. It marks the product as touched, persists everything in one save, and returns the
 * image's resulting version.
 */
using System.Runtime.CompilerServices;
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public record SetProductImageCommand(Guid ProductId, [property: AuditRedact("***IMAGE***")] string ImageData)
    : IRequest<ProductImageInfoDto>, IRequirePermission, IAuditableCommand
{
    // Image replacement is content editing → catalog:edit.
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class SetProductImageCommandValidator : AbstractValidator<SetProductImageCommand>
{
    public SetProductImageCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.ImageData).NotEmpty().WithMessage("Image data is required.");
    }
}

public class SetProductImageCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    TimeProvider clock,
    ILogger<SetProductImageCommandHandler> logger)
    : IRequestHandler<SetProductImageCommand, ProductImageInfoDto>
{
    public async Task<ProductImageInfoDto> Handle(SetProductImageCommand request, CancellationToken ct)
    {
        // No tenant query filter on Product — enforce scoping by hand.
        var productExists = await db.Products.AsNoTracking()
            .AnyAsync(p => p.Id == request.ProductId && p.TenantId == tenant.TenantId, ct);
        if (!productExists)
            throw new NotFoundException("Product", request.ProductId);

        // Parsing comes after the existence check, so an unknown product or one in another tenant
        // yields NotFound before any image data is decoded.
        var (mimeType, bytes) = ProductImageData.Parse(request.ImageData);

        // ProductImage has no tenant query filter either — scope by hand here too.
        var image = await db.ProductImages
            .FirstOrDefaultAsync(i => i.ProductId == request.ProductId && i.TenantId == tenant.TenantId, ct);

        // The first call for a product creates and adds an image row; later calls find that row
        // and replace its content in place instead of adding another.
        if (image is null)
        {
            image = ProductImage.Create(tenant.TenantId, request.ProductId, mimeType, bytes);
            db.ProductImages.Add(image);
        }
        else
        {
            image.Replace(mimeType, bytes);
        }

        // This runs before SaveChangesAsync, so whatever it changes is saved together with the
        // image change.
        await ProductTouch.MarkAsync(db, clock, request.ProductId, ct);

        await db.SaveChangesAsync(ct);

        // The logged version is read after the save and matches the one returned below.
        logger.LogInformation(
            "Product {ProductId} image set to v{Version} ({Bytes} bytes)",
            request.ProductId, image.Version, bytes.Length);

        return new ProductImageInfoDto(request.ProductId, HasImage: true, Version: image.Version);
    }
}
