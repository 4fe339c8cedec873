/*
 * Validates a create-inventory-item command with FluentValidation. It requires the Arabic name,
 * tracking mode, item type, base unit and branch, and keeps stock thresholds non-negative.
 * Tracking mode, item type and costing method must come from fixed sets, and the optional English
 * name and warranty are bounded.
 */
using FluentValidation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// FluentValidation rules for <see cref="CreateInventoryItemCommand" />.
/// </summary>
public class CreateInventoryItemCommandValidator : AbstractValidator<CreateInventoryItemCommand>
{
    public CreateInventoryItemCommandValidator()
    {
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic item name is required.");
        // The When condition covers MaximumLength, so a null or empty English name passes.
        RuleFor(x => x.NameEn)
            .MaximumLength(200).When(x => !string.IsNullOrEmpty(x.NameEn))
            .WithMessage("English item name must be at most 200 characters.");
        RuleFor(x => x.TrackingMode)
            .NotEmpty().WithMessage("Tracking mode is required.")
            .Must(m => TrackingModes.All.Contains(m)).WithErrorCode("TRACKING_MODE_INVALID")
            .WithMessage("Tracking mode must be one of: Basic, Batch, Serial.");
        RuleFor(x => x.ItemType)
            .NotEmpty().WithMessage("Item type is required.")
            .Must(t => InventoryItemTypes.All.Contains(t)).WithErrorCode("ITEM_TYPE_INVALID")
            .WithMessage("Item type must be one of: Stocked, NonStocked, Service.");
        RuleFor(x => x.BaseUomId)
            .NotEmpty().WithMessage("Base unit of measurement is required.");
        RuleFor(x => x.BranchId)
            .NotEmpty().WithMessage("Branch is required.");
        // Each threshold is checked on its own and zero is accepted.
        RuleFor(x => x.MinStockLevel).GreaterThanOrEqualTo(0).WithMessage("Min stock level cannot be negative.");
        RuleFor(x => x.MaxStockLevel).GreaterThanOrEqualTo(0).WithMessage("Max stock level cannot be negative.");
        RuleFor(x => x.ReorderPoint).GreaterThanOrEqualTo(0).WithMessage("Reorder point cannot be negative.");
        // This rule has no NotEmpty step, so membership in CostingMethods.All alone decides
        // validity.
        RuleFor(x => x.CostingMethod)
            .Must(v => CostingMethods.All.Contains(v))
            .WithErrorCode("COSTING_METHOD_INVALID")
            .WithMessage("Costing method must be one of: WeightedAverage, FIFO, FEFO.");
        // A null warranty skips the check. Otherwise 0 and 120 pass and 121 fails with
        // FluentValidation's default message.
        RuleFor(x => x.WarrantyPeriodMonths)
            .InclusiveBetween(0, 120).When(x => x.WarrantyPeriodMonths.HasValue);
    }
}
