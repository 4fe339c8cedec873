using FluentValidation;

namespace Alnerio.Application.EntityScreens.Commands;

/// <summary>
/// Validator for UpdateScreenItemsCommand
/// Validates screen items update command
/// </summary>
public class UpdateScreenItemsCommandValidator
    : AbstractValidator<UpdateScreenItemsCommand>
{
    public UpdateScreenItemsCommandValidator()
    {
        // An empty list of items is allowed and clears the screen; only a null list is rejected.
        RuleFor(x => x.ScreenId)
            .NotEmpty().WithMessage("Screen ID is required.");

        RuleFor(x => x.Items)
            .NotNull().WithMessage("Items list is required.");
    }
}
