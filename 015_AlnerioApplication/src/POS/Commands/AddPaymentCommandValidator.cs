/*
 * Rejects a payment command that lacks a ticket, method or currency, or whose amount is not
 * positive.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

/// <summary>Validates <see cref="AddPaymentCommand"/> — ticket, amount, method, and currency are mandatory.</summary>
public class AddPaymentCommandValidator : AbstractValidator<AddPaymentCommand>
{
    public AddPaymentCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        // Zero is refused too; this amount is the tendered sum, which the handler splits into the
        // applied amount and change.
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("Payment amount must be greater than zero.");
        RuleFor(x => x.PaymentMethodId).NotEmpty().WithMessage("Payment method ID is required.");
        RuleFor(x => x.Currency).NotEmpty().WithMessage("Currency is required.");
    }
}
