/*
 * Validates a CreatePrinterCommand before its handler runs. Name, branch, printer type and paper
 * width are checked on every command, and the connection target is checked only for the print
 * modes each target rule applies to.
 */
using FluentValidation;

namespace Alnerio.Application.Printing.Commands;

public class CreatePrinterCommandValidator : AbstractValidator<CreatePrinterCommand>
{
    public CreatePrinterCommandValidator()
    {
        // NotEmpty also rejects a whitespace-only name, while MaximumLength counts the untrimmed
        // length, so surrounding spaces count toward the 200.
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Printer name is required.")
            .MaximumLength(200).WithMessage("Printer name must not exceed 200 characters.");

        // NotEmpty on a Guid rejects Guid.Empty, so a default branch id fails here.
        RuleFor(x => x.BranchId)
            .NotEmpty().WithMessage("Branch ID is required.");

        // Membership is checked on the text as sent, and the handler passes PrinterType on as
        // given without parsing it.
        RuleFor(x => x.PrinterType)
            .NotEmpty().WithMessage("Printer type is required.")
            .Must(t => PrinterTypes.All.Contains(t))
            .WithMessage("Printer type must be Receipt, Kitchen or Label.")
            .WithErrorCode("PRINTER_TYPE_INVALID");

        // There is no separate range rule: any width, zero included, is judged only by membership
        // in PrinterPaperWidths.All.
        RuleFor(x => x.PaperWidth)
            .Must(w => PrinterPaperWidths.All.Contains(w))
            .WithMessage("Paper width must be 58, 72 or 80 mm.")
            .WithErrorCode("PAPER_WIDTH_INVALID");

        // A File-mode target must name one folder, not a path.
        RuleFor(x => x.ConnectionTarget!)
            .Must(PrinterFileTargetRule.IsValid)
            .When(x => PrinterFileTargetRule.AppliesTo(x.PrintMode))
            .WithMessage("A File-mode printer's target must be the name of one folder (letters, digits, spaces, - _ . ( ), at most 64 characters), not a path.")
            .WithErrorCode("PRINTER_FILE_TARGET_INVALID");

        // A queue target must name a printer on that computer, not a network path.
        RuleFor(x => x.ConnectionTarget!)
            .Must(PrinterQueueTargetRule.IsValid)
            .When(x => PrinterQueueTargetRule.AppliesTo(x.PrintMode))
            .WithMessage("A printer's queue must be a printer on that computer, not a network path (\\\\computer\\printer).")
            .WithErrorCode("PRINTER_NETWORK_TARGET_REFUSED");
    }
}
