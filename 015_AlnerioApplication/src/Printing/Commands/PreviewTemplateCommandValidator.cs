/*
 * Requires non-empty content and a paper width of 58, 72 or 80, with its own error code, even when
 * a chosen printer later supplies the width.
 */
using FluentValidation;

namespace Alnerio.Application.Printing.Commands;

public class PreviewTemplateCommandValidator : AbstractValidator<PreviewTemplateCommand>
{
    public PreviewTemplateCommandValidator()
    {
        RuleFor(x => x.Content)
            .NotEmpty()
            .WithMessage("Template content is required.");

        RuleFor(x => x.PaperWidth)
            .Must(w => w is 58 or 72 or 80)
            .WithMessage("Paper width must be 58, 72, or 80.")
            .WithErrorCode("PAPER_WIDTH_INVALID");
    }
}
