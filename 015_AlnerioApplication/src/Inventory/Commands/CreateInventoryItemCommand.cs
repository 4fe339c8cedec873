/*
 * Creates an inventory item together with its first stock record for one branch. The command
 * declares, through explicit interface members, the permission and feature it requires. The
 * handler rejects a barcode or SKU already used within the current tenant, builds the item through
 * the domain factory and fills in the optional fields. It then resolves the branch to a store
 * reference and saves the item and a zero-stock branch record in one save call, returning the
 * result as a DTO.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Alnerio.Application.Inventory.Commands;
/// <summary>Creates a new inventory item.</summary>
public record CreateInventoryItemCommand(
    string NameAr,
    string NameEn,
    string Description,
    Guid? CategoryId,
    string TrackingMode,
    string ItemType,
    Guid BaseUomId,
    string? SKU,
    string? Barcode,
    bool AllowNegativeStock,
    Guid BranchId,
    decimal MinStockLevel,
    decimal MaxStockLevel,
    decimal ReorderPoint,
    string CostingMethod = "WeightedAverage",
    int? WarrantyPeriodMonths = null)
    : IRequest<InventoryItemDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Explicit interface members, so these values are reachable only through the interface type,
    /// not as public properties of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string IRequireFeature.RequiredFeature => "Inventory";
}

public class CreateInventoryItemCommandHandler
    : IRequestHandler<CreateInventoryItemCommand, InventoryItemDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateInventoryItemCommandHandler> _logger;

    public CreateInventoryItemCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateInventoryItemCommandHandler> logger)
    {
        _tenant = tenant;
        _db     = db;
        _logger = logger;
    }

    public async Task<InventoryItemDto> Handle(
        CreateInventoryItemCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating inventory item {NameAr} for tenant {TenantId}",
            request.NameAr, _tenant.TenantId);

        // ── 0. Barcode uniqueness check (tenant scoped) ──────────────────────
        // Only check when a barcode was supplied.
        if (!string.IsNullOrWhiteSpace(request.Barcode))
        {
            // The match is an exact string comparison within the tenant. A whitespace-only barcode
            // skips this check, yet it is still copied onto the item further down.
            var barcodeExists = await _db.InventoryItems
                .AnyAsync(i => i.TenantId == _tenant.TenantId
                            && i.Barcode == request.Barcode, ct);

            if (barcodeExists)
                throw new DomainException(
                    "DUPLICATE_BARCODE",
                    $"An inventory item with barcode '{request.Barcode}' already exists.")
                { Details = new { Barcode = request.Barcode } };
        }

        // ── 1. Create domain entity ──────────────────────────────────────────
        var item = InventoryItem.Create(
            tenantId:    _tenant.TenantId,
            sku:         request.SKU,
            nameAr:      request.NameAr,
            nameEn:      request.NameEn,
            itemType:    request.ItemType,
            trackingMode: request.TrackingMode,
            baseUomId:   request.BaseUomId,
            costingMethod: request.CostingMethod);
        // Runs only if the factory left the SKU null. The "N" format gives 32 hex digits without
        // hyphens, and the first eight are uppercased. For example, an Id starting 3f2a9c10 yields
        // "INV-3F2A9C10". The SKU is generated before the check below, so a generated SKU is also
        // checked for a collision.
        item.SKU ??= "INV-" + item.Id.ToString("N")[..8].ToUpperInvariant();

        // Prevalidate the SKU so a colliding SKU returns a conflict with code
        // INVENTORY_SKU_TAKEN.
        var skuToCheck = item.SKU;
        // A SKU collision raises a ConflictException, while a barcode collision raises a
        // DomainException, so callers see different error types for the two duplicates.
        var skuExists = await _db.InventoryItems
            .AnyAsync(i => i.TenantId == _tenant.TenantId && i.SKU == skuToCheck, ct);
        if (skuExists)
            throw new ConflictException(
                "INVENTORY_SKU_TAKEN",
                $"An inventory item with SKU '{skuToCheck}' already exists.")
            { Details = new { Sku = skuToCheck } };

        item.Description             = request.Description;
        item.CategoryId              = request.CategoryId;
        item.Barcode                 = request.Barcode;
        item.AllowNegativeStock      = request.AllowNegativeStock;
        // The pattern accepts only a positive value. Null, zero or a negative number is stored as
        // null, while 12 stays 12.
        item.WarrantyPeriodMonths    = request.WarrantyPeriodMonths is > 0
                                          ? request.WarrantyPeriodMonths
                                          : null;

        // ── 2. Persist item + initial branch stock atomically ───────────────
        //
        // Resolve the BranchId to a typed StoreRef.
        var storeRef = await StoreDirectory.ResolveAsync(_db, _tenant.TenantId, request.BranchId, ct: ct);

        // item.Id already exists before saving, since it is used above to build the SKU, so the
        // stock row can reference the item now. The stock row starts with zero quantity and zero
        // cost price.
        var branchStock = BranchStock.Create(
            tenantId:        _tenant.TenantId,
            store:           storeRef,
            inventoryItemId: item.Id,
            currentStock:    0m,
            costPrice:       0m);

        branchStock.MinStockLevel = request.MinStockLevel;
        branchStock.MaxStockLevel = request.MaxStockLevel;
        branchStock.ReorderPoint  = request.ReorderPoint;

        _db.InventoryItems.Add(item);
        _db.BranchStocks.Add(branchStock);

        // Both entities added above are written by this single SaveChangesAsync call.
        await _db.SaveChangesAsync(ct);

        // The SKU was already filled in above, so the empty-string fallback only satisfies the
        // nullable type.
        var itemSku = item.SKU ?? string.Empty;
        _logger.LogInformation(
            "Inventory item {ItemId} created with SKU {SKU}", item.Id, itemSku);

        return new InventoryItemDto(
            item.Id, itemSku, item.NameAr, item.NameEn,
            item.Description, item.CategoryId,
            item.TrackingMode, item.ItemType,
            item.BaseUomId,
            item.Barcode, item.AllowNegativeStock, item.IsActive,
            item.CostingMethod,
            item.WarrantyPeriodMonths);
    }
}
