/*
 * Changes one product's price, and optionally its currency, within the current tenant, then
 * returns the product as a DTO. The handler loads the product by id and tenant, rejects the
 * request if the caller's expected row version is stale, records the old price for audit when it
 * changes, and then applies the new price through the domain method. Finally it stamps the
 * modification time and saves. The command also declares the catalog:edit permission and the
 * auditable-command marker.
 */
using Alnerio.Application.Catalog.DTOs;
using FluentValidation;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public record UpdateProductPriceCommand(Guid ProductId, decimal Price, string? Currency, uint? ExpectedRowVersion = null) : IRequest<ProductDto>, IRequirePermission, Alnerio.Application.Common.Interfaces.IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission is read only through
    /// IRequirePermission and not as a member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class UpdateProductPriceCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<UpdateProductPriceCommandHandler> logger,
    Alnerio.Application.Common.Audit.IAuditOutcome audit)
    : IRequestHandler<UpdateProductPriceCommand, ProductDto>
{
    public async Task<ProductDto> Handle(UpdateProductPriceCommand request, CancellationToken ct)
    {
        logger.LogInformation("Updating price for product {ProductId} in tenant {TenantId}",
            request.ProductId, tenant.TenantId);

        // The tenant filter means a product belonging to another tenant raises the same
        // NotFoundException as a missing id.
        var product = await db.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Product), request.ProductId);
        // The concurrency check is opt-in: a null ExpectedRowVersion skips it. For example, an
        // expected 5 against a stored 6 throws PRODUCT_CHANGED before anything is modified.
        if (request.ExpectedRowVersion is { } expectedPriceVersion && expectedPriceVersion != product.RowVersion)
        {
            throw new ConflictException("PRODUCT_CHANGED", "This product was changed elsewhere. Reload it and save again.");
        }

        // The old price goes to the audit outcome only when it actually differs, so re-saving the
        // same price records no before value.
        if (product.Price != request.Price) audit.Before("price", product.Price);
        // A null currency keeps the product's current currency.
        product.UpdatePrice(request.Price, request.Currency ?? product.Currency);
        product.ModifiedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Product {ProductId} price updated to {Price} {Currency}",
            product.Id, product.Price, product.Currency);

        // Only the product row is loaded, so fields that depend on other data, such as tracking
        // mode, serial selection and recipe, are returned as fixed null or false values.
        return new ProductDto(
            product.Id,
            product.NameAr,
            product.NameEn,
            product.ProductType,
            product.Price,
            product.Currency,
            product.CategoryId,
            product.Barcode,
            product.EtaItemCode,
            product.IsActive,
            product.InventoryItemId,
            TrackingMode: null!,
            RequiresSerialSelection: false,
            SerialInventoryItemId: null,
            HasRecipe: false,
            RowVersion: product.RowVersion,
            IsReturnable: product.IsReturnable,
            TileColor: product.TileColor,
            SoldBy: product.SoldBy,
            UnitCode: product.UnitCode,
            QuantityDecimals: product.QuantityDecimals,
            InventoryUnitFactor: product.InventoryUnitFactor,
            ScaleCode: product.ScaleCode,
            TimedBlockMinutes: product.TimedBlockMinutes,
            TimedMinimumMinutes: product.TimedMinimumMinutes,
            TimedGraceMinutes: product.TimedGraceMinutes,
            StationEntityTypeId: product.StationEntityTypeId);
    }
}
