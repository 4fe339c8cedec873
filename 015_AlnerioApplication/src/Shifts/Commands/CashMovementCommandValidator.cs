using FluentValidation;

namespace Alnerio.Application.Shifts.Commands;

/// <summary>
/// Rejects a movement before the handler runs; a failing rule leaves the shift untouched.
/// </summary>
public class CashMovementCommandValidator : AbstractValidator<CashMovementCommand>
{
    // The ACCEPTED values; anything else (typo, 'cash_in', 'drop') is refused
    // so junk can neither land in the audit log nor skew the Z drawer formula.
    private static readonly string[] ValidTypes = ["CashIn", "CashOut"];

    public CashMovementCommandValidator()
    {
        RuleFor(x => x.ShiftId)
            .NotEmpty()
            .WithMessage("Shift ID is required.");

        RuleFor(x => x.Type)
            .NotEmpty()
            .WithMessage("Movement type is required.")
            .Must(t => ValidTypes.Contains(t))
            .WithMessage("Type must be 'CashIn' or 'CashOut'.")
            .WithErrorCode("CASH_MOVEMENT_TYPE_INVALID");

        RuleFor(x => x.Amount)
            .GreaterThan(0)
            .WithMessage("Amount must be greater than zero.");

        RuleFor(x => x.Reason)
            .NotEmpty()
            .WithMessage("Reason is required.");
    }
}
