/*
 * Checks a variant request's shape: product id and Arabic name are required, text lengths are
 * capped, and price and sort order must be non-negative. Unlike product creation, a zero price
 * passes here.
 */
using FluentValidation;

namespace Alnerio.Application.Catalog.Commands;

public class CreateProductVariantCommandValidator : AbstractValidator<CreateProductVariantCommand>
{
    public CreateProductVariantCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic variant name is required.").MaximumLength(300);
        RuleFor(x => x.NameEn).MaximumLength(300);
        RuleFor(x => x.Price).GreaterThanOrEqualTo(0);
        RuleFor(x => x.Barcode).MaximumLength(100);
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}
