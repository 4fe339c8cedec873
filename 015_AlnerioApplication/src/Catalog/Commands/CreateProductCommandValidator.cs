/*
 * Rejects malformed product-creation requests before a handler runs. It uses FluentValidation
 * rules set up once in the constructor. The Arabic name, category, price, currency and product
 * type are always checked. English name, tile colour, selling mode, unit code, quantity decimals
 * and stock factor are checked only when supplied, so a null or empty value skips their rules.
 */
using FluentValidation;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Catalog.Commands;

public class CreateProductCommandValidator : AbstractValidator<CreateProductCommand>
{
    public CreateProductCommandValidator()
    {
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic product name is required.")
            .MinimumLength(2).WithMessage("Arabic product name must be at least 2 characters.");
        RuleFor(x => x.NameEn).MaximumLength(300).WithMessage("English product name must be at most 300 characters.")
            .When(x => !string.IsNullOrEmpty(x.NameEn));

        RuleFor(x => x.CategoryId).NotEmpty().WithMessage("Category is required.");
        RuleFor(x => x.Price).GreaterThan(0).WithMessage("Price must be greater than zero.");
        RuleFor(x => x.Currency).NotEmpty().WithMessage("Currency is required.");
        RuleFor(x => x.ProductType).IsInEnum().WithMessage("Invalid product type.");

        // The error message lists ProductTileColor.All, which keeps the message tied to the same
        // source the IsValid check belongs to.
        RuleFor(x => x.TileColor)
            .Must(ProductTileColor.IsValid)
            .When(x => !string.IsNullOrEmpty(x.TileColor))
            .WithErrorCode("PRODUCT_TILE_COLOR_INVALID")
            .WithMessage($"Tile colour must be one of: {string.Join(", ", ProductTileColor.All)}.");

        RuleFor(x => x.SoldBy).IsInEnum().When(x => x.SoldBy is not null)
            .WithMessage("Invalid way of selling.");

        // The code! assertion depends on the When guard, which skips null unit codes. Any code
        // SaleUnits.Find does not recognise gives the SALE_UNIT_MISMATCH error code.
        RuleFor(x => x.UnitCode)
            .Must(code => SaleUnits.Find(code!) is not null)
            .When(x => x.UnitCode is not null)
            .WithErrorCode("SALE_UNIT_MISMATCH")
            .WithMessage($"Unit must be one of: {string.Join(", ", SaleUnits.All.Select(u => u.Code))}.");

        // For example, 0 and 3 pass, 4 fails, and null skips the rule.
        RuleFor(x => x.QuantityDecimals)
            .InclusiveBetween(0, 3)
            .When(x => x.QuantityDecimals is not null)
            .WithMessage("Quantity decimals must be between 0 and 3.");

        RuleFor(x => x.InventoryUnitFactor).GreaterThan(0)
            .When(x => x.InventoryUnitFactor is not null)
            .WithMessage("Stock drawn per unit sold must be greater than zero.");
    }
}
