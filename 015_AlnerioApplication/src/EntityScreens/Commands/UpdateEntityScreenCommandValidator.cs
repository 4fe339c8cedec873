/*
 * Checks an update-screen command: the screen id and name are required, the name is at most 200
 * characters, the screen type is one of the known types and both canvas sizes are above zero.
 */
using FluentValidation;

namespace Alnerio.Application.EntityScreens.Commands;

public class UpdateEntityScreenCommandValidator : AbstractValidator<UpdateEntityScreenCommand>
{
    public UpdateEntityScreenCommandValidator()
    {
        RuleFor(x => x.ScreenId)
            .NotEmpty().WithMessage("Screen ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Screen name is required.")
            .MaximumLength(200).WithMessage("Screen name must not exceed 200 characters.");

        // WithMessage and WithErrorCode follow Must, so they apply to the known-type check; an
        // empty type or one over 20 characters gets the default messages.
        RuleFor(x => x.ScreenType)
            .NotEmpty()
            .MaximumLength(20)
            .Must(t => EntityScreenTypes.All.Contains(t))
            .WithMessage($"ScreenType must be '{EntityScreenTypes.Grid}' or '{EntityScreenTypes.CustomLayout}'.")
            .WithErrorCode("SCREEN_TYPE_INVALID");

        RuleFor(x => x.CanvasWidth)
            .GreaterThan(0).WithMessage("Canvas width must be greater than 0.");

        RuleFor(x => x.CanvasHeight)
            .GreaterThan(0).WithMessage("Canvas height must be greater than 0.");
    }
}
