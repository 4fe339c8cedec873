/*
 * Requires both ids to be set; NotEmpty on a Guid rejects Guid.Empty.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

public class RemoveLineDiscountCommandValidator : AbstractValidator<RemoveLineDiscountCommand>
{
    public RemoveLineDiscountCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.OrderLineId).NotEmpty().WithMessage("Order line ID is required.");
    }
}
