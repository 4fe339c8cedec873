/*
 * Resolves a barcode within the current tenant by checking active products first and falling back
 * to active inventory items. A product hit runs a second query for its linked inventory item's
 * tracking mode. The result's type string records which table matched, and no match in either
 * yields null.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>Backward-compatible barcode lookup query.</summary>
public record BarcodeLookupQuery(string Barcode) : IRequest<BarcodeLookupResultDto>;

/// <summary>Resolves barcode to Product or InventoryItem with backward-compatible fields.</summary>
public class BarcodeLookupQueryHandler : IRequestHandler<BarcodeLookupQuery, BarcodeLookupResultDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public BarcodeLookupQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<BarcodeLookupResultDto?> Handle(BarcodeLookupQuery request, CancellationToken ct)
    {
        // Read once so every query below filters on the same tenant.
        var tid = _tenant.TenantId;
            
        var productMatch = await _db.Products
            .AsNoTracking()
            .Where(p => p.TenantId == tid && p.IsActive && p.Barcode == request.Barcode)
            .Select(p => new { p.Id, p.NameAr, p.NameEn, p.Barcode, p.Price, p.InventoryItemId })
            .FirstOrDefaultAsync(ct);

        if (productMatch != null)
        {
            // Stays null when the product has no linked item or the linked item isn't found for
            // this tenant; that lookup doesn't require the item to be active.
            string? trackingMode = null;
            if (productMatch.InventoryItemId.HasValue)
            {
                trackingMode = await _db.InventoryItems
                    .AsNoTracking()
                    .Where(i => i.Id == productMatch.InventoryItemId.Value && i.TenantId == tid)
                    .Select(i => i.TrackingMode)
                    .FirstOrDefaultAsync(ct);
            }

            return new BarcodeLookupResultDto(productMatch.Id, productMatch.InventoryItemId, productMatch.NameAr, productMatch.NameEn, productMatch.Barcode, "Product", productMatch.Price, trackingMode);
        }

        // Reached only when no active product carries the barcode, so a barcode on both a product
        // and an item resolves to the product.
        var inventoryMatch = await _db.InventoryItems
            .AsNoTracking()
            .Where(i => i.TenantId == tid && i.IsActive && i.Barcode == request.Barcode)
            .Select(i => new { i.Id, i.NameAr, i.NameEn, i.Barcode, i.TrackingMode })
            .FirstOrDefaultAsync(ct);

        if (inventoryMatch == null) return null;

        // Item matches carry no product id or price, so both are null.
        return new BarcodeLookupResultDto(null, inventoryMatch.Id, inventoryMatch.NameAr, inventoryMatch.NameEn, inventoryMatch.Barcode, "InventoryItem", null, inventoryMatch.TrackingMode);
    }
}
