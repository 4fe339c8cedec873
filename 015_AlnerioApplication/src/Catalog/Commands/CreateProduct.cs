/*
 * Creates a catalog product from a request whose field rules depend on how the product is sold.
 * The validator checks names, price, currency and codes, and adds extra rules for weight and
 * timed-block sales. The handler picks one of three product factories by SoldBy and runs the
 * station-dependency and timed-policy checks on the built product. It then queues the product, a
 * new numbered Item and a zero-quantity StockItem, saves them with one call, and reloads the
 * product to build the returned DTO.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Catalog.Services;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.ValueObjects;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Everything after EtaItemCode is optional, so a plain per-unit product can be created without any
/// weight, scale or timing fields.
/// </summary>
public record CreateProductCommand(string NameAr, string NameEn, ProductType ProductType, decimal Price, string Currency, Guid? CategoryId, string Barcode, string EtaItemCode, Guid? InventoryItemId = null, bool IsReturnable = false, string? TileColor = null, ProductSoldBy? SoldBy = null, string? UnitCode = null, int? QuantityDecimals = null, decimal? InventoryUnitFactor = null, string? ScaleCode = null, int? TimedBlockMinutes = null, int? TimedMinimumMinutes = null, int? TimedGraceMinutes = null, Guid? StationEntityTypeId = null)
    : IRequest<ProductDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Callers must hold this permission string to create a product.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:create";
}

public class CreateProductCommandValidator : AbstractValidator<CreateProductCommand>
{
    public CreateProductCommandValidator()
    {
        RuleFor(x => x.NameAr).NotEmpty().MaximumLength(200);
        RuleFor(x => x.NameEn).NotEmpty().MaximumLength(200);
        RuleFor(x => x.Price).GreaterThanOrEqualTo(0);
        RuleFor(x => x.Currency).NotEmpty().MaximumLength(10);
        RuleFor(x => x.Barcode).NotEmpty();
        RuleFor(x => x.EtaItemCode).NotEmpty();
        // Weight products must name a unit code of at most 10 characters.
        When(x => x.SoldBy == ProductSoldBy.Weight, () => RuleFor(x => x.UnitCode).NotEmpty().MaximumLength(10));
        When(x => x.SoldBy == ProductSoldBy.TimedBlock, () =>
        {
            // Timed-block products must use the fixed timed unit code; any other value, including
            // null, fails.
            RuleFor(x => x.UnitCode)
                .Equal(LegacyUnitCodes.Timed)
                .WithMessage("UnitCode must be TIMD for timed-block products.");
            // Block and minimum minutes must be present and positive, while grace minutes may be
            // zero.
            RuleFor(x => x.TimedBlockMinutes)
                .NotNull()
                .GreaterThan(0);
            RuleFor(x => x.TimedMinimumMinutes)
                .NotNull()
                .GreaterThan(0);
            RuleFor(x => x.TimedGraceMinutes)
                .NotNull()
                .GreaterThanOrEqualTo(0);
        });
    }
}

public class CreateProductCommandHandler(IUnitOfWork unitOfWork, IProductStationDependencyManager stationDependency, IProductTimedPolicyManager timedPolicy, IProductScalePluuManager scalePluuManager) : IRequestHandler<CreateProductCommand, ProductDto>
{
    public async Task<ProductDto> Handle(CreateProductCommand request, CancellationToken cancellationToken)
    {
        // The scale check runs before the product is built, so a failure throws before anything is
        // queued on the unit of work.
        if (request.SoldBy == ProductSoldBy.Weight && !string.IsNullOrWhiteSpace(request.ScaleCode))
            await scalePluuManager.AssertScaleOwnershipAsync(request.ScaleCode, null, cancellationToken);

        Product product;
        // A null SoldBy, or any value other than Weight and TimedBlock, takes the per-unit branch.
        if (request.SoldBy == ProductSoldBy.Weight)
        {
            // Missing values fall back to the kilogram code and 3 decimals, so a request with null
            // UnitCode and QuantityDecimals yields a product in kilograms with 3 decimal places.
            product = Product.CreateByWeight(
                request.NameAr, request.NameEn, request.Price, request.Currency,
                request.UnitCode ?? LegacyUnitCodes.Kilogram,
                request.QuantityDecimals ?? 3,
                request.CategoryId, request.Barcode, request.EtaItemCode,
                request.InventoryItemId, request.IsReturnable, request.TileColor, request.ScaleCode);
        }
        else if (request.SoldBy == ProductSoldBy.TimedBlock)
        {
            // These throw-expressions stop the timed path with an exception whenever a minutes
            // value is null.
            product = Product.CreateTimed(
                request.NameAr, request.NameEn, request.Price, request.Currency,
                request.TimedBlockMinutes ?? throw new InvalidOperationException("TimedBlockMinutes is required when SoldBy is TIMED."),
                request.TimedMinimumMinutes ?? throw new InvalidOperationException("TimedMinimumMinutes is required when SoldBy is TIMED."),
                request.TimedGraceMinutes ?? throw new InvalidOperationException("TimedGraceMinutes is required when SoldBy is TIMED."),
                request.CategoryId, request.Barcode, request.EtaItemCode,
                request.InventoryItemId, request.IsReturnable, request.TileColor, request.StationEntityTypeId);
        }
        else
        {
            // ProductType is passed only here; the weight and timed factories do not receive it.
            product = Product.CreateByUnit(
                request.NameAr, request.NameEn, request.ProductType, request.Price, request.Currency,
                request.CategoryId, request.Barcode, request.EtaItemCode, request.InventoryItemId,
                request.IsReturnable, request.TileColor);
        }

        // This check needs the new product's Id, so it must run after a factory has built the
        // product.
        await stationDependency.ValidateDependencyAsync(product.Id, request.StationEntityTypeId, cancellationToken);
        // The policy reads the pricing values stored on the product, not the raw request fields.
        timedPolicy.ValidatePolicy(product.PricingMode.SoldBy, product.PricingMode.BlockMinutes, product.PricingMode.MinimumMinutes, product.PricingMode.GraceMinutes);
        unitOfWork.Products.Add(product);

        // Auto-create an Item record for inventory tracking
        var itemNumber = await unitOfWork.Items.GetNextItemNumberAsync(cancellationToken);
        // The Item takes the next number from the repository and reuses the product's Arabic and
        // English names.
        var item = Item.Create(itemNumber, request.NameAr, request.NameEn, 1, 1);
        unitOfWork.Items.Add(item);

        // Create inventory record to track stock for this product
        var inventory = StockItem.Create(InventoryItemId.From(product.Id), 0);
        unitOfWork.Inventory.Add(inventory);

        // The product, Item and StockItem queued above are all saved in this one call.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // All products are loaded and the new one is found by Id; First throws if that product is
        // not among them.
        var created = await unitOfWork.Products.GetAllAsync(cancellationToken);
        // With no CategoryId, the category stays null and the DTO gets a null category name.
        var category = request.CategoryId.HasValue ? await unitOfWork.Categories.GetByIdAsync(request.CategoryId.Value, cancellationToken) : null;
        return ProductDto.FromEntity(created.First(p => p.Id == product.Id), category?.NameEn);
    }
}
