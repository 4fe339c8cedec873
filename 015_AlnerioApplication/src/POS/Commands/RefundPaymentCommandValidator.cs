/*
 * Declares the input rules for a refund request: a non-empty ticket id, an amount above zero, and
 * length caps of 500 for the reason and 64 for the idempotency key.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

public class RefundPaymentCommandValidator : AbstractValidator<RefundPaymentCommand>
{
    public RefundPaymentCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("Refund amount must be greater than 0.");
        RuleFor(x => x.Reason).MaximumLength(500).WithMessage("Reason must not exceed 500 characters.");
        RuleFor(x => x.IdempotencyKey).MaximumLength(64).WithMessage("Idempotency key must not exceed 64 characters.");
    }
}
