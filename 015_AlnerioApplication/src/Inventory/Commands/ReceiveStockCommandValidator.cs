/*
 * Checks a stock-receipt command before it is handled. The item, branch and unit ids must be
 * non-empty, and the cost must not be negative. Quantity must be above zero only when no serial
 * numbers are given. A serial list that is present must have no blank entries and no repeats.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

public class ReceiveStockCommandValidator : AbstractValidator<ReceiveStockCommand>
{
    public ReceiveStockCommandValidator()
    {
        RuleFor(x => x.InventoryItemId)
            .NotEmpty().WithMessage("Inventory item is required.");

        RuleFor(x => x.BranchId)
            .NotEmpty().WithMessage("Branch is required.");

        // Positive qty required unless serials are supplied.
        RuleFor(x => x.Quantity)
            .GreaterThan(0).WithMessage("Quantity must be greater than zero.")
            .When(x => x.SerialNumbers == null || x.SerialNumbers.Count == 0);

        RuleFor(x => x.UomId)
            .NotEmpty().WithMessage("Unit of measurement is required.");

        // Zero passes this rule, so stock can be received at no cost.
        RuleFor(x => x.CostPerUnit)
            .GreaterThanOrEqualTo(0).WithMessage("Cost per unit cannot be negative.");

        // Serial list: every entry non-empty, no duplicates.
        RuleFor(x => x.SerialNumbers)
            .Must(serials => serials == null || serials.All(s => !string.IsNullOrWhiteSpace(s)))
            .WithMessage("All serial numbers must be non-empty strings.")
            .WithErrorCode("SERIALS_EMPTY_ENTRY");

        // Distinct uses default string equality, which is case-sensitive: ["A1","A1"] gives 1
        // distinct against a count of 2 and fails, while ["A1","a1"] passes.
        RuleFor(x => x.SerialNumbers)
            .Must(serials => serials == null
                || serials.Distinct().Count() == serials.Count)
            .WithMessage("Serial numbers must not contain duplicates.")
            .WithErrorCode("SERIALS_DUPLICATE");
    }
}
