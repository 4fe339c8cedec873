/*
 * Validates a CreateUserCommand: email, name and password are required with format and length
 * limits, and permissions and startup screen must match the domain's known values.
 */
using FluentValidation;
using Alnerio.Domain.Identity.Entities;

namespace Alnerio.Application.Identity.Commands;

public class CreateUserCommandValidator : AbstractValidator<CreateUserCommand>
{
    public CreateUserCommandValidator()
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email is required.")
            .EmailAddress().WithMessage("A valid email address is required.");

        RuleFor(x => x.FullName)
            .NotEmpty().WithMessage("Full name is required.")
            .MaximumLength(200).WithMessage("Full name must not exceed 200 characters.");

        // A password must pass both the length and digit rules: "password" fails the digit rule,
        // while "password1" passes.
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage("Password is required.")
            .MinimumLength(8).WithMessage("Password must be at least 8 characters.")
            .Matches(@"\d").WithMessage("Password must contain at least one digit.");

        RuleFor(x => x.Permissions)
            .NotNull().WithMessage("Permissions list is required.");

        // Each entry is checked on its own, so two unknown permissions give two errors, each
        // naming its value.
        RuleForEach(x => x.Permissions)
            .Must(p => Permission.All.Contains(p))
            .WithMessage((_, p) => $"Unknown permission: '{p}'.")
            .WithErrorCode("PERMISSION_UNKNOWN");

        // A blank or missing startup screen is allowed; any other value must be found by
        // StartupScreen.Find.
        RuleFor(x => x.StartupScreen)
            .Must(s => string.IsNullOrWhiteSpace(s) || StartupScreen.Find(s!) is not null)
            .WithMessage(x => $"Unknown startup screen: '{x.StartupScreen}'.")
            .WithErrorCode("STARTUP_SCREEN_UNKNOWN");
    }
}
