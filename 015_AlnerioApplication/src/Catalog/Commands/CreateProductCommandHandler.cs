/*
 * Creates a product for the current tenant and returns it as a ProductDto. It first rejects a
 * barcode already used by one of the tenant's active products. It then builds the product through
 * the domain factory, applies and audits its sale settings, and links an inventory item if one is
 * requested. After further sale-setting checks it saves the product, then reads the linked item's
 * tracking mode to fill the inventory fields of the result.
 */
using System.ComponentModel.DataAnnotations;
using Alnerio.Domain.Catalog.Enums;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Queries;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public class CreateProductCommandHandler : IRequestHandler<CreateProductCommand, ProductDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateProductCommandHandler> _logger;
    private readonly IAuditOutcome _audit;

    public CreateProductCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<CreateProductCommandHandler> logger, IAuditOutcome audit)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
        _audit = audit;
    }

    public async Task<ProductDto> Handle(CreateProductCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating product {NameAr} for tenant {TenantId}", request.NameAr, _tenant.TenantId);

        // Null, empty or whitespace barcodes skip the uniqueness check. A barcode held only by
        // inactive products does not block reuse.
        if (!string.IsNullOrWhiteSpace(request.Barcode))
        {
            var dup = await _db.Products
                .AsNoTracking()
                .AnyAsync(p => p.TenantId == _tenant.TenantId
                            && p.IsActive
                            && p.Barcode == request.Barcode, ct);
            if (dup) throw new DomainException(
                "BARCODE_TAKEN",
                "This barcode is already used by another active product.");
        }

        // The tenant id comes from the tenant service, not from the request, so the new product
        // always belongs to the caller's tenant.
        var product = Product.Create(
            _tenant.TenantId, request.NameAr, request.NameEn, request.ProductType,
            request.Price, request.Currency,
            request.CategoryId, request.Barcode, request.EtaItemCode);

        product.IsReturnable = request.IsReturnable;
        product.SetTileColor(request.TileColor);

        // Sale settings are applied to the product before they are audited, and both run before
        // any inventory or scale checks.
        ProductSaleSettings.Apply(product, request.SoldBy, request.UnitCode, request.QuantityDecimals, request.InventoryUnitFactor);
        ProductSaleSettings.AuditSaleWay(_audit, product, request.SoldBy, request.UnitCode, request.QuantityDecimals);

        // Validate inventory link before saving (prevents FK violation)
        if (request.InventoryItemId.HasValue)
        {
            var exists = await _db.InventoryItems.AsNoTracking()
                .AnyAsync(i => i.Id == request.InventoryItemId.Value && i.TenantId == _tenant.TenantId && i.IsActive, ct);
            // A missing item, an inactive item and another tenant's item all throw the same
            // NotFoundException, so the caller cannot tell them apart.
            if (!exists) throw new NotFoundException("InventoryItem", request.InventoryItemId.Value);
            product.LinkInventoryItem(request.InventoryItemId.Value);
        }

        // These four checks run before the product is added to the context, so an exception from
        // any of them stops the Add and the save.
        await ProductSaleSettings.EnsureNotSerialAsync(_db, product, Array.Empty<Guid>(), ct);
        await ProductSaleSettings.ApplyScaleCodeAsync(_db, product, request.ScaleCode, ct);
        await ProductSaleSettings.ApplyTimingAsync(_db, product, request.TimedBlockMinutes, request.TimedMinimumMinutes, request.TimedGraceMinutes, ct);
        await ProductSaleSettings.ApplyStationTypeAsync(_db, product, request.StationEntityTypeId, ct);

        _db.Products.Add(product);
        // The DTO is built only after this call, so it carries the product's values as they stand
        // after the save.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Product {ProductId} created", product.Id);

        // Inventory-link fields for the new product; the tracking-mode lookup
        // is skipped when no inventory item is linked.
        string? inventoryTrackingMode = null;
        var hasInventoryLink = false;
        Guid? serialInventoryItemId = null;
        if (product.InventoryItemId is { } inventoryItemId)
        {
            // This lookup filters by id only. If no row matches, FirstOrDefaultAsync yields null,
            // the flag stays false and the serial id stays null.
            inventoryTrackingMode = await _db.InventoryItems.AsNoTracking()
                .Where(i => i.Id == inventoryItemId)
                .Select(i => i.TrackingMode)
                .FirstOrDefaultAsync(ct);
            // If the mode is "Serial", the flag is true and serialInventoryItemId holds the linked
            // id. For any other mode both are false and null, but InventoryItemId is still
            // returned.
            hasInventoryLink = inventoryTrackingMode == "Serial";
            serialInventoryItemId = hasInventoryLink ? product.InventoryItemId : null;
        }

        // Arguments are positional and must follow ProductDto's parameter order. Several slots are
        // fixed to false or null for a newly created product.
        return new ProductDto(
            product.Id, product.NameAr, product.NameEn, product.ProductType,
            product.Price, product.Currency, product.CategoryId,
            product.Barcode, product.EtaItemCode, product.IsActive,
            product.InventoryItemId, inventoryTrackingMode, hasInventoryLink, serialInventoryItemId,
            false,
            product.IsReturnable,
            false, null, null,
            product.TileColor, null, null,
            product.SoldBy, product.UnitCode, product.QuantityDecimals, product.InventoryUnitFactor,
            product.ScaleCode,
            product.TimedBlockMinutes, product.TimedMinimumMinutes, product.TimedGraceMinutes,
            false,
            StationEntityTypeId: product.StationEntityTypeId,
            RowVersion: product.RowVersion);
    }
}
