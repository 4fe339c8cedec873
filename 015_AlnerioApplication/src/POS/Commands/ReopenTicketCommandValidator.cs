/*
 * Checks a reopen request before it is handled: the ticket id must not be Guid.Empty, and the
 * reason must be non-blank and at most 500 characters.
 */
using FluentValidation;

namespace Alnerio.Application.POS.Commands;

public class ReopenTicketCommandValidator : AbstractValidator<ReopenTicketCommand>
{
    public ReopenTicketCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.Reason)
            .NotEmpty()
            .WithMessage("A reason is required for reopening a ticket.")
            .MaximumLength(500)
            .WithMessage("Reason must not exceed 500 characters.");
    }
}
