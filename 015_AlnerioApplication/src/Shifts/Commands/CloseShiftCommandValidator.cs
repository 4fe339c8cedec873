/*
 * Rejects a close request with an empty shift id. It also rejects negative counted cash.
 */
using FluentValidation;

namespace Alnerio.Application.Shifts.Commands;

public class CloseShiftCommandValidator : AbstractValidator<CloseShiftCommand>
{
    public CloseShiftCommandValidator()
    {
        RuleFor(x => x.ShiftId)
            .NotEmpty()
            .WithMessage("Shift ID is required.");

        // Zero passes, since the rule is inclusive.
        RuleFor(x => x.ActualCash)
            .GreaterThanOrEqualTo(0)
            .WithMessage("Actual cash must be zero or greater.");
    }
}
