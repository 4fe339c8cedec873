/*
 * Checks a waste-recording command before it is handled: the item, branch, unit and reason must be
 * present, and the quantity must be above zero, so 0 is rejected.
 */
using FluentValidation;

namespace Alnerio.Application.Inventory.Commands;


public class RecordWasteCommandValidator : AbstractValidator<RecordWasteCommand>
{
    public RecordWasteCommandValidator()
    {
        RuleFor(x => x.InventoryItemId)
            .NotEmpty().WithMessage("Inventory item is required.");

        RuleFor(x => x.BranchId)
            .NotEmpty().WithMessage("Branch is required.");

        RuleFor(x => x.Quantity)
            .GreaterThan(0).WithMessage("Waste quantity must be greater than zero.");

        RuleFor(x => x.UomId)
            .NotEmpty().WithMessage("Unit of measurement is required.");

        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage("Reason is required for waste recording.");

        // A null serial list passes both serial rules. A blank or whitespace entry and a repeated
        // entry each fail with their own error code. For example, ["A","A"] passes this rule but
        // fails the next one, because Distinct gives 1 item against a count of 2.
        RuleFor(x => x.SerialNumbers)
            .Must(serials => serials == null || serials.All(s => !string.IsNullOrWhiteSpace(s)))
            .WithErrorCode("SERIALS_EMPTY_ENTRY")
            .WithMessage("All serial numbers must be non-empty strings.");

        RuleFor(x => x.SerialNumbers)
            .Must(serials => serials == null || serials.Distinct().Count() == serials.Count)
            .WithErrorCode("SERIALS_DUPLICATE")
            .WithMessage("Serial numbers must not contain duplicates.");
    }
}
