using FluentValidation;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// A null Name passes validation. Only an explicitly supplied name must be non-blank, at most 200
/// characters and not reserved.
/// </summary>
public class DuplicateTemplateCommandValidator : AbstractValidator<DuplicateTemplateCommand>
{
    public DuplicateTemplateCommandValidator()
    {
        // This check always runs, whether or not a Name is given.
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Template ID is required.");

        // Cheap when Name is null (the common "(Copy)" path) — the name rules
        // only run against an explicit name.
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Template name is required.")
            .MaximumLength(200)
            .WithMessage("Template name must not exceed 200 characters.")
            .Must(n => !InternalTemplates.IsReserved(n))
            .WithMessage("This template name is reserved.")
            .WithErrorCode("TEMPLATE_NAME_RESERVED")
            .When(x => x.Name is not null);
    }
}
