/*
 * Requires a branch id and caps the delivery address at 500 characters before ticket creation
 * runs.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

public class CreateTicketCommandValidator : AbstractValidator<CreateTicketCommand>
{
    public CreateTicketCommandValidator()
    {
        RuleFor(x => x.BranchId).NotEmpty().WithMessage("Branch ID is required.");
        RuleFor(x => x.DeliveryAddress).MaximumLength(500).WithMessage("Delivery address must be 500 characters or fewer.");
    }
}
