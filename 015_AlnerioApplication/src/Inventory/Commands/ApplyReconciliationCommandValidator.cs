/*
 * Rejects a reconciliation command that lacks a branch or has no adjustments, and checks every
 * adjustment for an inventory item id and a physical count that is not negative.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;

namespace Alnerio.Application.Inventory.Commands;

public class ApplyReconciliationCommandValidator : AbstractValidator<ApplyReconciliationCommand>
{
    public ApplyReconciliationCommandValidator()
    {
        RuleFor(x => x.BranchId)
            .NotEmpty().WithMessage("Branch is required.");
        RuleFor(x => x.Adjustments)
            .NotEmpty().WithMessage("At least one adjustment is required.");
        // These rules run once per list element, so each failure is reported under that
        // adjustment's index. A count of zero passes and any negative count fails.
        RuleForEach(x => x.Adjustments).ChildRules(adjustment =>
        {
            adjustment.RuleFor(a => a.InventoryItemId)
                .NotEmpty().WithMessage("Inventory item is required.");
            adjustment.RuleFor(a => a.PhysicalCount)
                .GreaterThanOrEqualTo(0).WithMessage("Physical count must be zero or positive.");
        });
    }
}
