/*
 * Checks a CreatePaymentMethodCommand before it is handled. Name and NameAr must each be non-empty
 * and at most 200 characters, and SortOrder may not be negative.
 */
using FluentValidation;

namespace Alnerio.Application.Settings.Commands;

public class CreatePaymentMethodCommandValidator : AbstractValidator<CreatePaymentMethodCommand>
{
    public CreatePaymentMethodCommandValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Payment method name is required.")
            .MaximumLength(200).WithMessage("Payment method name must not exceed 200 characters.");

        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Arabic payment method name is required.")
            .MaximumLength(200).WithMessage("Arabic payment method name must not exceed 200 characters.");

        // Zero passes, so a method can be sorted first with 0; only values below zero fail.
        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0).WithMessage("Sort order must be non-negative.");
    }
}
