using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Imaging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Sets the product image from a data-URI (or raw base64). The image is
/// normalized + thumbnailed (downscaled, re-encoded) then stored in the tenant
/// database; there is at most one image per product (set replaces). Re-upload
/// after schema sync if you have production data to preserve — see the
/// <see cref="Alnerio.Domain.Catalog.Entities.ProductImage"/> safety note.
/// </summary>
public record SetProductImageCommand(Guid ProductId, [property: AuditRedact("***IMAGE***")] string ImageData) :
    IRequest<ProductImageInfoDto>, IRequirePermission, IAuditableCommand
{
    // Image replacement is content editing → catalog:edit.
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class SetProductImageCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    TimeProvider clock,
    ILogger<SetProductImageCommandHandler> logger) : IRequestHandler<SetProductImageCommand, ProductImageInfoDto>
{
    public async Task<ProductImageInfoDto> Handle(SetProductImageCommand request, CancellationToken ct)
    {
        // Send may carry a data URI; store normalized raw PNG/JPEG plus a smaller
        // data-URI thumbnail for lists (full = bytes, thumb = base64 string).
        var normalized = ImageProcessor.NormalizeAndThumbnail(request.ImageData);
        // Input that does not decode as an image yields nulls; the call returns "no image" without
        // touching an existing image.
        if (normalized.FullBytes is null || normalized.ThumbnailDataUri is null)
        {
            return new ProductImageInfoDto(request.ProductId, false, null);
        }

        // ExecuteDeleteAsync runs immediately in its own statement, outside the later SaveChanges,
        // so the old row is gone even if the insert below fails. Deleting first keeps at most one
        // image per product.
        await RemoveExistingAsync(request.ProductId, ct);

        var entity = new ProductImage(
            request.ProductId, tenant.TenantId,
            normalized.FullBytes, normalized.ThumbnailDataUri);
        db.ProductImages.Add(entity);
        // Without this bump, clients pulling only changed products would keep showing the old
        // image.
        await ProductTouch.MarkAsync(db, clock, request.ProductId, ct); // bump so fetch-delta lists re-pull
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Product {ProductId} image stored ({Size} bytes)", request.ProductId,
            normalized.FullBytes.Length);
        // The size reported is the normalized byte count, not the length of the uploaded string.
        return new ProductImageInfoDto(request.ProductId, true, normalized.FullBytes.Length);
    }

    /// <summary>
    /// The tenant filter limits the delete to this tenant's rows even if the product id matched
    /// rows elsewhere.
    /// </summary>
    private Task RemoveExistingAsync(Guid productId, CancellationToken ct)
        => db.ProductImages.Where(i => i.ProductId == productId && i.TenantId == tenant.TenantId)
            .ExecuteDeleteAsync(ct);
}
