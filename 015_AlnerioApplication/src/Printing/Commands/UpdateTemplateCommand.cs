/*
 * Defines the template update request, with the permission and feature it requires, and validates
 * its id, its name (including reserved names), its paper width and its content.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using FluentValidation;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Commands;

public partial record UpdateTemplateCommand(Guid Id, string Name, string Content, int PaperWidth) : IRequest<PrintTemplateDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// The explicit implementation keeps these requirements off the record's public members and out
    /// of its value equality.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";

    string IRequireFeature.RequiredFeature => "Printing";
}

public class UpdateTemplateCommandValidator : AbstractValidator<UpdateTemplateCommand>
{
    public UpdateTemplateCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Template ID is required.");
        // The error code attaches only to the reserved-name check, not to the empty or length
        // failures.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Template name is required.")
            .MaximumLength(200).WithMessage("Template name must not exceed 200 characters.")
            .Must(n => !InternalTemplates.IsReserved(n)).WithMessage("This template name is reserved.")
            .WithErrorCode("TEMPLATE_NAME_RESERVED");
        RuleFor(x => x.PaperWidth)
            .Must(w => w is 58 or 72 or 80).WithMessage("Paper width must be 58, 72, or 80.")
            .WithErrorCode("PAPER_WIDTH_INVALID");
        RuleFor(x => x.Content).NotEmpty().WithMessage("Template content is required.");
        // Passes the content rule and a width selector so the shared helper can judge QR sizes
        // against this command's paper width.
        TemplateContentValidation.QrSizeFitsThePage(RuleFor(x => x.Content), x => x.PaperWidth);
    }
}
