/*
 * Edits one product of the current tenant and returns its saved state. It loads the product within
 * the tenant, rejects a stale row version or a barcode held by another active product, and applies
 * the requested field, price, sale-way, inventory-link and timing changes in memory. The save then
 * runs in a transaction that either clears the recipe lines or checks the kept ones against the
 * edited product. A concurrency failure during that save becomes the same PRODUCT_CHANGED conflict
 * as the early version check. After commit, the handler reads the linked item's tracking mode and
 * whether recipe lines exist, then builds the returned DTO.
 */
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// The tenant's TenantId scopes the product, barcode, inventory-existence and recipe queries, and
/// audit collects values from before the edit.
/// </summary>
public class UpdateProductCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<UpdateProductCommandHandler> logger,
    IAuditOutcome audit) : IRequestHandler<UpdateProductCommand, ProductDto>
{
    public async Task<ProductDto> Handle(UpdateProductCommand request, CancellationToken ct)
    {
        logger.LogInformation("Updating product {ProductId} for tenant {TenantId}", request.ProductId, tenant.TenantId);

        var product = await db.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Product), request.ProductId);
        // A stale version from the caller means someone saved since it loaded the product.
        if (request.ExpectedRowVersion is { } expectedRowVersion && expectedRowVersion != product.RowVersion)
            throw new ConflictException("PRODUCT_CHANGED", "This product was changed elsewhere. Reload it and save again.");

        // Same rule as on create: only another active product of this tenant holds a barcode.
        if (!string.IsNullOrWhiteSpace(request.Barcode) && await db.Products.AsNoTracking()
                .AnyAsync(p => p.TenantId == tenant.TenantId && p.IsActive && p.Id != product.Id
                            && p.Barcode == request.Barcode, ct))
            throw new DomainException("BARCODE_TAKEN", "This barcode is already used by another active product.");

        // Both are captured before any edit so the later checks and audit can compare old with
        // new; taking them after Update or Apply would yield the edited values.
        var originalUnitCode = product.UnitCode;
        var saleWayBefore = ProductSaleSettings.SaleWay.Of(product);

        product.Update(request.NameAr, request.NameEn, request.CategoryId, request.Barcode, request.EtaItemCode);
        // A null Price keeps the current price, and the old price is audited only when it actually
        // differs, so for example 10 → 10 records nothing. A null Currency keeps the product's
        // existing currency.
        if (request.Price is { } price)
        {
            if (product.Price != price) audit.Before("price", product.Price);
            product.UpdatePrice(price, request.Currency ?? product.Currency);
        }
        // Null on either optional field means leave it unchanged.
        if (request.IsReturnable is { } isReturnable) product.IsReturnable = isReturnable;
        if (request.TileColor is not null) product.SetTileColor(request.TileColor);

        ProductSaleSettings.Apply(product, request.SoldBy, request.UnitCode, request.QuantityDecimals, request.InventoryUnitFactor);
        ProductSaleSettings.AuditSaleWay(audit, product, request.SoldBy, request.UnitCode, request.QuantityDecimals, saleWayBefore);

        // ClearInventoryLink takes precedence over InventoryItemId. Asking to link the item that
        // is already linked skips the lookup and the relink entirely.
        if (request.ClearInventoryLink) product.UnlinkInventoryItem();
        else if (request.InventoryItemId is { } inventoryItemId && inventoryItemId != product.InventoryItemId)
        {
            // The target item must belong to this tenant and be active, or the edit fails with
            // NotFound before anything is saved.
            var exists = await db.InventoryItems.AsNoTracking()
                .AnyAsync(i => i.Id == inventoryItemId && i.TenantId == tenant.TenantId && i.IsActive, ct);
            if (!exists) throw new NotFoundException("InventoryItem", inventoryItemId);
            product.LinkInventoryItem(inventoryItemId);
        }

        // These run after all in-memory edits and in this order, so each one receives the product
        // as the request left it.
        await ProductSaleSettings.ApplyScaleCodeAsync(db, product, request.ScaleCode, ct);
        await ProductSaleSettings.ApplyTimingAsync(db, product, request.TimedBlockMinutes, request.TimedMinimumMinutes, request.TimedGraceMinutes, ct);
        await ProductSaleSettings.ApplyStationTypeAsync(db, product, request.StationEntityTypeId, ct);
        await ProductSaleSettings.EnsureDailyAvailabilityAllowsAsync(db, product, originalUnitCode, ct);
        product.ModifiedAt = DateTime.UtcNow;

        // These are taken from the edited, not the stored, product so that ValidateRecipesAsync
        // judges any kept recipe lines against the new link and timing.
        var linksItem = product.InventoryItemId.HasValue;
        var turnsTimed = product.IsTimed;

        async Task ClearRecipesAsync()
        {
            // Opening the transaction before SaveChanges means the product changes and the recipe
            // work commit together. If a later step throws, disposing the uncommitted transaction
            // rolls the product save back too.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            await db.SaveChangesAsync(ct);
            // The lock comes after saving and before recipe lines are counted or replaced, so both
            // steps happen inside the same transaction.
            await ProductRecipeWriter.LockAsync(db, product.Id, ct);
            var recipeLineCount = await db.ProductRecipes.AsNoTracking()
                .CountAsync(r => r.ProductId == product.Id && r.TenantId == tenant.TenantId, ct);
            // The count is audited only when lines existed; for example, three lines record
            // recipeLines = 3, and none records nothing.
            if (recipeLineCount > 0)
                audit.Before("recipeLines", recipeLineCount);
            // Replacing with an empty list removes every recipe line of this product.
            await ProductRecipeWriter.ReplaceAsync(db, tenant.TenantId, product.Id,
                [], ct);
            await ProductSaleSettings.EnsureNotSerialAsync(db, product, Array.Empty<Guid>(), ct);
            await tx.CommitAsync(ct);
        }

        async Task ValidateRecipesAsync()
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            await db.SaveChangesAsync(ct);
            await ProductRecipeWriter.LockAsync(db, product.Id, ct);
            // Kept recipe lines are only an error when the product is directly linked or timed. If
            // both apply, the link check runs first, so RECIPE_AND_DIRECT_CONFLICT is the error
            // reported.
            if ((linksItem || turnsTimed) && await db.ProductRecipes.AsNoTracking()
                .AnyAsync(r => r.ProductId == product.Id && r.TenantId == tenant.TenantId, ct))
            {
                if (linksItem)
                    throw new DomainException("RECIPE_AND_DIRECT_CONFLICT",
                        "Cannot use both recipe and direct inventory link. Clear recipe first.");
                throw new DomainException("TIMED_PRODUCT_INVALID",
                    "A timed product draws no stock — clear its recipe first.")
                { Details = new { field = "recipe" } };
            }
            await ProductSaleSettings.EnsureNotSerialAsync(db, product, null, ct);
            await tx.CommitAsync(ct);
        }

        try
        {
            // ClearRecipe clears the recipe, otherwise the lines are kept and only validated
            // against the edited product.
            if (request.ClearRecipe)
                await ClearRecipesAsync();
            else
                await ValidateRecipesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // This covers a save made by someone else after this handler loaded the product, which
            // the earlier version comparison cannot see.
            throw new ConflictException("PRODUCT_CHANGED", "This product was changed elsewhere. Reload it and save again.");
        }

        logger.LogInformation("Product {ProductId} updated", product.Id);

        // Tracking mode is looked up only for a linked product; no link, or no matching item,
        // leaves it null.
        string? trackingMode = product.InventoryItemId is { } linkedItemId
            ? await db.InventoryItems.AsNoTracking().Where(i => i.Id == linkedItemId)
                .Select(i => i.TrackingMode).FirstOrDefaultAsync(ct)
            : null;
        // This is an exact, case-sensitive match, so a null or differently cased mode gives false.
        var requiresSerial = trackingMode == "Serial";
        // This is read after commit, so it reflects whether the recipe was cleared or kept.
        var hasRecipe = await db.ProductRecipes.AsNoTracking()
            .AnyAsync(r => r.ProductId == product.Id && r.TenantId == tenant.TenantId, ct);

        // Built after saving so RowVersion is the stored one and can be sent back as the next
        // expected version.
        return new ProductDto(
            product.Id, product.NameAr, product.NameEn, product.ProductType,
            product.Price, product.Currency, product.CategoryId,
            product.Barcode, product.EtaItemCode, product.IsActive,
            product.InventoryItemId, trackingMode!, requiresSerial,
            requiresSerial ? product.InventoryItemId : null,
            hasRecipe,
            product.IsReturnable,
            TileColor: product.TileColor,
            SoldBy: product.SoldBy, UnitCode: product.UnitCode, QuantityDecimals: product.QuantityDecimals,
            InventoryUnitFactor: product.InventoryUnitFactor, ScaleCode: product.ScaleCode,
            TimedBlockMinutes: product.TimedBlockMinutes, TimedMinimumMinutes: product.TimedMinimumMinutes,
            TimedGraceMinutes: product.TimedGraceMinutes,
            StationEntityTypeId: product.StationEntityTypeId,
            RowVersion: product.RowVersion);
    }
}
