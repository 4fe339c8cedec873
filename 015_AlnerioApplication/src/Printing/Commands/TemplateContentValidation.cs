/*
 * Extends a FluentValidation string rule so template content is checked against the QR size range
 * for the paper width of each validated object, with the allowed bounds reported in the error.
 */
using FluentValidation;
using Alnerio.Printing.Core.Rendering;

namespace Alnerio.Application.Printing.Commands;

/// <summary>Rejects template content whose QR size falls outside the range allowed for the paper width.</summary>
internal static class TemplateContentValidation
{
    public static IRuleBuilderOptions<T, string> QrSizeFitsThePage<T>(
        this IRuleBuilder<T, string> rule, Func<T, int> paperWidth) =>
        rule.Must((command, content, ctx) =>
        {
            var violation = TemplateContentRules.FindQrSizeViolation(content, paperWidth(command));
            if (violation is null) return true;
            // Fills the {min} and {max} placeholders of the message below with this width's
            // bounds, so the error names the range that applies.
            ctx.MessageFormatter.AppendArgument("min", violation.Min).AppendArgument("max", violation.Max);
            return false;
        }).WithMessage("QR code size must be between {min} and {max} for this paper width.")
        .WithErrorCode("QR_SIZE_OUT_OF_RANGE");
}
