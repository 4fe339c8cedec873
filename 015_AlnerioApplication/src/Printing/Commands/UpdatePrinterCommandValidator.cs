/*
 * Checks an UpdatePrinterCommand. The id must be set, the name must be at most 200 characters, and
 * the type and paper width must be in their allowed sets. The connection target is checked against
 * a folder rule or a queue rule, each applied only when its AppliesTo accepts the print mode.
 */
using Alnerio.Application.Common.Behaviors;
using FluentValidation;

namespace Alnerio.Application.Printing.Commands;

public class UpdatePrinterCommandValidator : AbstractValidator<UpdatePrinterCommand>
{
    public UpdatePrinterCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Printer ID is required.");
        RuleFor(x => x.Name).NotEmpty().WithMessage("Printer name is required.")
            .MaximumLength(200).WithMessage("Printer name must not exceed 200 characters.");
        RuleFor(x => x.PrinterType).NotEmpty().WithMessage("Printer type is required.")
            .Must(t => PrinterTypes.All.Contains(t)).WithMessage("Printer type must be Receipt, Kitchen or Label.")
            .WithErrorCode("PRINTER_TYPE_INVALID");
        // Width has no required rule, so it passes or fails only on membership in
        // PrinterPaperWidths.All.
        RuleFor(x => x.PaperWidth)
            .Must(w => PrinterPaperWidths.All.Contains(w)).WithMessage("Paper width must be 58, 72 or 80 mm.")
            .WithErrorCode("PAPER_WIDTH_INVALID");
        // When gates the Must before it, so a target is checked against the folder rule only for
        // modes that PrinterFileTargetRule.AppliesTo accepts.
        RuleFor(x => x.ConnectionTarget)
            .Must(PrinterFileTargetRule.IsValid).WithMessage("A File-mode printer's target must be the name of one folder (letters, digits, spaces, - _ . ( ), at most 64 characters), not a path.")
            .When(x => PrinterFileTargetRule.AppliesTo(x.PrintMode))
            .WithErrorCode("PRINTER_FILE_TARGET_INVALID");
        RuleFor(x => x.ConnectionTarget)
            .Must(PrinterQueueTargetRule.IsValid).WithMessage("A printer's queue must be a printer on that computer, not a network path (\\\\computer\\printer).")
            .When(x => PrinterQueueTargetRule.AppliesTo(x.PrintMode))
            .WithErrorCode("PRINTER_NETWORK_TARGET_REFUSED");
    }
}
