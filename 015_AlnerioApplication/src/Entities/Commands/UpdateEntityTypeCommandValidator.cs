/*
 * Rejects update commands that lack an Id, Arabic name, English name, default state or states
 * JSON, with a message for each.
 */
using FluentValidation;

namespace Alnerio.Application.Entities.Commands;

public class UpdateEntityTypeCommandValidator : AbstractValidator<UpdateEntityTypeCommand>
{
    public UpdateEntityTypeCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Entity type ID is required.");
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic name is required.");
        RuleFor(x => x.NameEn).NotEmpty().WithMessage("English name is required.");
        RuleFor(x => x.DefaultState).NotEmpty().WithMessage("Default state is required.");
        // This rule checks only that the states JSON is present; it does not parse the JSON.
        RuleFor(x => x.StatesJson).NotEmpty().WithMessage("States JSON is required.");
    }
}
