/*
 * Rejects a request to set an order line's quantity unless it names a ticket and an order line and
 * asks for a positive quantity.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Validates a <see cref="SetOrderLineQuantityCommand"/>.
/// </summary>
public class SetOrderLineQuantityCommandValidator : AbstractValidator<SetOrderLineQuantityCommand>
{
    public SetOrderLineQuantityCommandValidator()
    {
        RuleFor(x => x.TicketId)
            .NotEmpty().WithMessage("Ticket ID is required.");

        RuleFor(x => x.OrderLineId)
            .NotEmpty().WithMessage("Order line ID is required.");

        // Zero fails as well as negatives, so 1 is the smallest accepted quantity.
        RuleFor(x => x.Quantity)
            .GreaterThan(0).WithMessage("Quantity must be greater than zero.");
    }
}
