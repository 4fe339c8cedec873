/*
 * Builds FluentValidation rules for CreateEntityScreenCommand: required, length-capped text
 * fields, a known screen type, positive canvas sizes and a non-empty instance list.
 */
using FluentValidation;
using Alnerio.Application.EntityScreens.DTOs;

namespace Alnerio.Application.EntityScreens.Commands;

public class CreateEntityScreenCommandValidator : AbstractValidator<CreateEntityScreenCommand>
{
    public CreateEntityScreenCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.EntityTypeId).NotEmpty();
        RuleFor(x => x.IconName).NotEmpty().MaximumLength(50);
        // The value must appear in EntityScreenTypes.All; failure reports this message and the
        // error code SCREEN_TYPE_INVALID.
        RuleFor(x => x.ScreenType)
            .NotEmpty().MaximumLength(20)
            .Must(x => EntityScreenTypes.All.Contains(x))
            .WithMessage("ScreenType must be 'Grid' or 'CustomLayout'.")
            .WithErrorCode("SCREEN_TYPE_INVALID");
        // Zero and negative widths fail.
        RuleFor(x => x.CanvasWidth).GreaterThan(0);
        RuleFor(x => x.CanvasHeight).GreaterThan(0);
        // Rejects both null and an empty list.
        RuleFor(x => x.EntityInstanceIds).NotEmpty();
    }
}
