/*
 * Validates a batch recall command: the lot number and the reason must both be present and within
 * their length caps.
 */
using FluentValidation;

namespace Alnerio.Application.Inventory.Commands;

public class InitiateBatchRecallCommandValidator : AbstractValidator<InitiateBatchRecallCommand>
{
    public const int LotNumberMaxLength = 100;
    public const int ReasonMaxLength = 1000;

    public InitiateBatchRecallCommandValidator()
    {
        // NotEmpty also rejects whitespace-only text, and each WithMessage binds to the rule just
        // before it, so a 101-character lot number gets the length message.
        RuleFor(x => x.LotNumber)
            .NotEmpty().WithMessage("Lot number is required.")
            .MaximumLength(LotNumberMaxLength)
            .WithMessage($"Lot number must not exceed {LotNumberMaxLength} characters.");

        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage("Recall reason is required.")
            .MaximumLength(ReasonMaxLength)
            .WithMessage($"Recall reason must not exceed {ReasonMaxLength} characters.");
    }
}
