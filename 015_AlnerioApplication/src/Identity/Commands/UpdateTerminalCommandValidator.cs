/*
 * Validates an update-terminal request: the terminal ID must be non-empty, and the name checks
 * apply only when a name is given.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;
using Alnerio.RuleEngine;

namespace Alnerio.Application.Identity.Commands;

public class UpdateTerminalCommandValidator : AbstractValidator<UpdateTerminalCommand>
{
    public UpdateTerminalCommandValidator()
    {
        RuleFor(x => x.TerminalId)
            .NotEmpty()
            .WithMessage("Terminal ID is required.");

        // The trailing When guards both NotEmpty and MaximumLength, so a null Name passes, while
        // an empty string still fails.
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Terminal name is required.")
            .MaximumLength(100)
            .WithMessage("Terminal name must not exceed 100 characters.")
            .When(x => x.Name is not null);
    }
}
