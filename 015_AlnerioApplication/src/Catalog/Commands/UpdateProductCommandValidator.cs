/*
 * Validates a full product update using FluentValidation rules declared in the constructor.
 * Product id, Arabic name (at least 2 characters) and category are always required. Every other
 * field is optional, and its rule runs only when the field is supplied. Tile colour and sale unit
 * are checked against domain lookups, and those failures carry error codes a caller can match on.
 */
using FluentValidation;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Mediation;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Catalog.DTOs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public class UpdateProductCommandValidator : AbstractValidator<UpdateProductCommand>
{
    public UpdateProductCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty().WithMessage("Product ID is required.");
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic name is required.").MinimumLength(2).WithMessage("Arabic product name must be at least 2 characters.");
        RuleFor(x => x.NameEn)
            .MaximumLength(300).WithMessage("English product name must be at most 300 characters.")
            .When(x => !string.IsNullOrEmpty(x.NameEn));
        RuleFor(x => x.CategoryId).NotEmpty().WithMessage("Category is required.");
        // Price must be greater than zero when present, so 0 fails here, while the price-only
        // command below accepts 0.
        RuleFor(x => x.Price).GreaterThan(0).WithMessage("Price must be greater than zero.")
            .When(x => x.Price.HasValue);
        RuleFor(x => x.Currency)
            .NotEmpty().WithMessage("Currency must not be empty when provided.")
            .When(x => x.Currency is not null);
        RuleFor(x => x.TileColor)
            .Must(ProductTileColor.IsValid)
            .WithErrorCode("PRODUCT_TILE_COLOR_INVALID")
            .WithMessage($"Tile colour must be one of: {string.Join(", ", ProductTileColor.All)}.")
            .When(x => !string.IsNullOrEmpty(x.TileColor));
        RuleFor(x => x.SoldBy)
            .IsInEnum()
            .WithMessage("Invalid way of selling.")
            .When(x => x.SoldBy.HasValue);
        RuleFor(x => x.UnitCode)
            .Must(code => Alnerio.Domain.Catalog.SaleUnits.Find(code) is not null)
            .WithErrorCode("SALE_UNIT_MISMATCH")
            .WithMessage($"Unit must be one of: {string.Join(", ", SaleUnits.All.Select(u => u.Code))}.")
            .When(x => x.UnitCode is not null);
        // The range is inclusive: 0 and 3 pass, and 4 fails.
        RuleFor(x => x.QuantityDecimals)
            .InclusiveBetween(0, 3)
            .WithMessage("Quantity decimals must be between 0 and 3.")
            .When(x => x.QuantityDecimals.HasValue);
        RuleFor(x => x.InventoryUnitFactor)
            .GreaterThan(0).WithMessage("Stock drawn per unit sold must be greater than zero.")
            .When(x => x.InventoryUnitFactor.HasValue);
    }
}
