/*
 * Validates a price-only update: the product id must be a non-empty Guid, and the price may be
 * zero but not negative, so 0 passes and -0.01 fails.
 */
using FluentValidation;

namespace Alnerio.Application.Catalog.Commands;

public class UpdateProductPriceCommandValidator : AbstractValidator<UpdateProductPriceCommand>
{
    public UpdateProductPriceCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty().WithMessage("Product ID is required.");
        RuleFor(x => x.Price).GreaterThanOrEqualTo(0).WithMessage("Price must be zero or greater.");
    }
}
