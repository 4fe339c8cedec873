/*
 * Rejects a deactivate command whose Id is empty or default, with the message that the item ID is
 * required.
 */
using FluentValidation;

namespace Alnerio.Application.Inventory.Commands;

public class DeactivateInventoryItemCommandValidator : AbstractValidator<DeactivateInventoryItemCommand>
{
    public DeactivateInventoryItemCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Item ID is required.");
    }
}
