/*
 * Checks an AdjustStockCommand before it is handled. Item, branch, unit and reason must be
 * present, and the quantity may be positive or negative but not zero. The optional serial list is
 * then checked for blank entries and repeats.
 */
using FluentValidation;

namespace Alnerio.Application.Inventory.Commands;

public class AdjustStockCommandValidator : AbstractValidator<AdjustStockCommand>
{
    public AdjustStockCommandValidator()
    {
        RuleFor(x => x.InventoryItemId).NotEmpty()
            .WithMessage("Inventory item is required.");
        RuleFor(x => x.BranchId).NotEmpty()
            .WithMessage("Branch is required.");
        RuleFor(x => x.Quantity).NotEqual(0)
            .WithMessage("Quantity cannot be zero.");
        RuleFor(x => x.UomId).NotEmpty()
            .WithMessage("Unit of measurement is required.");
        RuleFor(x => x.Reason).NotEmpty()
            .WithMessage("Reason is required for stock adjustments.");

        // A null list passes both checks. Both checks run by default, so ["A","A",""] fails both.
        // Matching is exact, so "a" and "A" are not duplicates.
        RuleFor(x => x.SerialNumbers)
            .Must(serials => serials == null || serials.All(s => !string.IsNullOrWhiteSpace(s)))
            .WithMessage("All serial numbers must be non-empty strings.")
            .WithErrorCode("SERIALS_EMPTY_ENTRY")
            .Must(serials => serials == null || serials.Distinct().Count() == serials.Count)
            .WithMessage("Serial numbers must not contain duplicates.")
            .WithErrorCode("SERIALS_DUPLICATE");
    }
}
