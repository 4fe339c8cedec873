/*
 * Rejects a branch request whose name is empty, whitespace-only or longer than 200 characters,
 * each failure with its own message.
 */
using FluentValidation;

namespace Alnerio.Application.Identity.Commands;

public class CreateBranchCommandValidator : AbstractValidator<CreateBranchCommand>
{
    public CreateBranchCommandValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Branch name is required.")
            .MaximumLength(200)
            .WithMessage("Branch name must not exceed 200 characters.");
    }
}
