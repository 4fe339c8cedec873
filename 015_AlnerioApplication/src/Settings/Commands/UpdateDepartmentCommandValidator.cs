/*
 * Defines FluentValidation rules for the department update command. It checks required fields and
 * length limits, a #rrggbb colour format, a defined entry mode and a non-negative sort order.
 */
using System.Text.RegularExpressions;
using FluentValidation;

namespace Alnerio.Application.Settings.Commands;

public class UpdateDepartmentCommandValidator : AbstractValidator<UpdateDepartmentCommand>
{
    private static readonly Regex HexPattern = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    public UpdateDepartmentCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty();

        RuleFor(x => x.NameAr).NotEmpty().MaximumLength(60);
        RuleFor(x => x.NameEn).NotEmpty().MaximumLength(60);

        // CascadeMode.Stop skips the regex when Color is empty, so only the NotEmpty failure is
        // reported. "#1a2B3c" passes, while "#abc" fails with COLOR_HEX_INVALID.
        RuleFor(x => x.Color)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .Must(c => HexPattern.IsMatch(c))
            .WithMessage("Color must be a 6-digit hex value (#rrggbb).")
            .WithErrorCode("COLOR_HEX_INVALID");

        RuleFor(x => x.Icon).NotEmpty().MaximumLength(40);

        RuleFor(x => x.TicketTypeId)
            .NotEmpty()
            .WithMessage("A department must reference a ticket type.");

        // IsInEnum rejects numeric values cast to EntryMode that match no named member.
        RuleFor(x => x.EntryMode).IsInEnum();
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}
