/*
 * Validates VoidTicketCommand: the ticket identifier must be set, and the reason is required with
 * at most 500 characters; DrawerTerminalId is not checked.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

public class VoidTicketCommandValidator : AbstractValidator<VoidTicketCommand>
{
    public VoidTicketCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage("A reason is required for voiding a ticket.")
            .MaximumLength(500).WithMessage("Reason must not exceed 500 characters.");
    }
}
