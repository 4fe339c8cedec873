/*
 * Reactivates one product of the current tenant and returns it as a ProductDto. It first loads the
 * product and checks that no other active product of the tenant holds its scale code, and it
 * either clears the code or fails. It then activates the product and saves it. Next it re-sends
 * the product's inactive daily availability configurations through the mediator. The product is
 * already saved by then, so restoration failures do not undo the reactivation.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public class ReactivateProductCommandHandler : IRequestHandler<ReactivateProductCommand, ProductDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly DailyAvailabilityLedger _availability;
    private readonly ISender _sender;
    private readonly ILogger<ReactivateProductCommandHandler> _logger;

    public ReactivateProductCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        DailyAvailabilityLedger availability,
        ISender sender,
        ILogger<ReactivateProductCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _availability = availability;
        _sender = sender; _logger = logger;
    }

    public async Task<ProductDto> Handle(ReactivateProductCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Reactivating product {ProductId} for tenant {TenantId}",
            request.ProductId, _tenant.TenantId);

        // Filtering by tenant as well as id means a product belonging to another tenant is
        // reported as not found rather than reactivated.
        var product = await _db.Products
            .FirstOrDefaultAsync(p => p.Id == request.ProductId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Product), request.ProductId);

        var code = product.ScaleCode;
        if (code != null)
        {
            // Only active products other than this one count, so inactive products sharing the
            // same code never block reactivation; for example, reactivating A with code 12 fails
            // only while some active B also has code 12.
            var taken = await _db.Products.AsNoTracking().AnyAsync(p =>
                p.TenantId == _tenant.TenantId && p.IsActive && p.Id != product.Id && p.ScaleCode == code, ct);
            if (taken)
            {
                // With ClearScaleCode set, the conflict is resolved by dropping this product's
                // code, and reactivation goes ahead instead of failing.
                if (request.ClearScaleCode)
                    product.SetScaleCode(null);
                else
                {
                    // This second query runs only on the failure path and fetches the holder's
                    // Arabic name, which goes into the error details.
                    var heldBy = await _db.Products.AsNoTracking()
                        .Where(p => p.TenantId == _tenant.TenantId && p.IsActive && p.Id != product.Id && p.ScaleCode == code)
                        .Select(p => p.NameAr)
                        .FirstOrDefaultAsync(ct);
                    throw new DomainException("SCALE_CODE_TAKEN",
                        $"Another active product already has scale code {code}.")
                    {
                        Details = new { scaleCode = code, heldBy }
                    };
                }
            }
        }

        // Saving here comes before restoration, so the product stays active even if some branches'
        // daily quantities cannot be restored.
        product.Activate();
        product.ModifiedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Product {ProductId} reactivated", product.Id);

        await RestoreDailyAvailabilityAsync(product, request.RestoreDailyBranchIds, ct);

        // Fields this handler never loads, such as tracking, recipe, image, modifiers and stock,
        // are filled with fixed null or false values rather than queried.
        return new ProductDto(
            product.Id, product.NameAr, product.NameEn, product.ProductType,
            product.Price, product.Currency, product.CategoryId,
            product.Barcode, product.EtaItemCode, product.IsActive,
            product.InventoryItemId, TrackingMode: null!,
            RequiresSerialSelection: false,
            SerialInventoryItemId: null, HasRecipe: false, IsReturnable: product.IsReturnable,
            HasImage: false, ImageVersion: null,
            RecipeIngredients: null,
            TileColor: product.TileColor, SellingStoreStock: null, OtherStores: null,
            SoldBy: product.SoldBy, UnitCode: product.UnitCode,
            QuantityDecimals: product.QuantityDecimals,
            InventoryUnitFactor: product.InventoryUnitFactor, ScaleCode: product.ScaleCode,
            TimedBlockMinutes: product.TimedBlockMinutes,
            TimedMinimumMinutes: product.TimedMinimumMinutes,
            TimedGraceMinutes: product.TimedGraceMinutes,
            HasModifiers: false,
            StationEntityTypeId: product.StationEntityTypeId,
            RowVersion: product.RowVersion);
    }

    // Restores a product's daily quantities by re-sending each inactive branch configuration
    // through the normal upsert command.
    private async Task RestoreDailyAvailabilityAsync(
        Product product, IReadOnlyList<Guid>? branchIds, CancellationToken ct)
    {
        // No selection restores all branches, an empty selection restores none, a non-empty list confines it.
        if (branchIds is { Count: 0 } || !await _availability.FeatureOnAsync(ct)) return;

        // Only inactive configurations of this product are read, untracked, as the source values
        // to re-send.
        var configs = await _db.ProductDailyAvailabilities.AsNoTracking()
            .Where(a => a.ProductId == product.Id && !a.IsActive)
            .ToListAsync(ct);

        // A null list keeps every configuration, while a non-empty list keeps only the branches it
        // names; an empty list already returned above.
        foreach (var config in configs.Where(c => branchIds == null || branchIds.Contains(c.BranchId)))
        {
            try
            {
                // Each branch is re-sent with its stored Policy, ResetQuantity and OverSell; the
                // other arguments are the same fixed values for every branch.
                await _sender.Send(new SetDailyAvailabilityCommand(
                    product.Id, config.BranchId, config.Policy, config.ResetQuantity,
                    config.OverSell, true, null, false), ct);
            }
            catch (DomainException e)
            {
                _logger.LogWarning(e, "Daily quantity of product {ProductId} in branch {BranchId} was not restored ({Code})",
                    product.Id, config.BranchId, e.Code);
                // Clearing the change tracker drops whatever the failed send left tracked, so
                // those pending changes cannot leak into the next branch's send.
                _db.ChangeTracker.Clear();
            }
        }
    }
}
