/*
 * Rejects an apply-discount request unless it names a ticket, keeps any percentage within 0 to
 * 100, keeps any fixed amount above zero, and supplies at least one discount source.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

/// <summary>Validates the discount source and parameter ranges up front.</summary>
public class ApplyDiscountCommandValidator : AbstractValidator<ApplyDiscountCommand>
{
    public ApplyDiscountCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");

        // A null percentage skips the range check; 100 passes but 150 fails.
        RuleFor(x => x.Percentage)
            .InclusiveBetween(0, 100)
            .When(x => x.Percentage.HasValue)
            .WithMessage("Percentage must be between 0 and 100.");

        RuleFor(x => x.FixedAmount)
            .GreaterThan(0)
            .When(x => x.FixedAmount.HasValue)
            .WithMessage("Fixed amount must be greater than zero.");

        // Checks the whole command because every optional rule passes when all three sources are
        // null.
        RuleFor(x => x).Must(x => x.CalculationTypeId.HasValue || x.Percentage.HasValue || x.FixedAmount.HasValue)
            .WithMessage("At least one of CalculationTypeId, Percentage, or FixedAmount must be provided.")
            .WithErrorCode("DISCOUNT_SOURCE_REQUIRED");
    }
}
