/*
 * Deletes the current tenant's image row for a product and reports the product as having no image;
 * the lookup, removal, product touch and save run in that order.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Removes the product's <c>ProductImage</c> row, if there is one.
/// </summary>
public class RemoveProductImageCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    TimeProvider clock,
    ILogger<RemoveProductImageCommandHandler> logger) : IRequestHandler<RemoveProductImageCommand, ProductImageInfoDto>
{
    public async Task<ProductImageInfoDto> Handle(RemoveProductImageCommand request, CancellationToken ct)
    {
        // Matching the tenant id as well as the product id keeps another tenant's row for the same
        // product out of reach.
        var existing = await db.ProductImages.FirstOrDefaultAsync(
            i => i.ProductId == request.ProductId && i.TenantId == tenant.TenantId, ct);

        // With no row, nothing is changed or saved and the same reply is returned, so repeat calls
        // give the same result.
        if (existing is not null)
        {
            db.ProductImages.Remove(existing);
            await ProductTouch.MarkAsync(db, clock, request.ProductId, ct);
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Product {ProductId} image removed", request.ProductId);
        }

        return new ProductImageInfoDto(request.ProductId, false, null);
    }
}
