/*
 * Validates login requests: the email must be present, well-formed and at most 256 characters, and
 * the password present and at most 256 characters.
 */
using FluentValidation;

namespace Alnerio.Application.Identity.Commands;

public class LoginCommandValidator : AbstractValidator<LoginCommand>
{
    public LoginCommandValidator()
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email is required.")
            .EmailAddress().WithMessage("A valid email address is required.")
            .MaximumLength(256).WithMessage("Email must not exceed 256 characters.");

        // Only presence and length are checked here, so login applies no password strength or
        // character rules.
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage("Password is required.")
            .MaximumLength(256).WithMessage("Password must not exceed 256 characters.");
    }
}
