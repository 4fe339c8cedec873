/*
 * Rejects a department-creation command with missing or over-long names or icon, a colour not of
 * the form #rrggbb, an empty ticket type id, an undefined entry mode or a negative sort order.
 */
using System.Text.RegularExpressions;
using FluentValidation;

namespace Alnerio.Application.Settings.Commands;

public class CreateDepartmentCommandValidator : AbstractValidator<CreateDepartmentCommand>
{
    private static readonly Regex HexPattern = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    public CreateDepartmentCommandValidator()
    {
        RuleFor(x => x.NameAr).NotEmpty().MaximumLength(60);
        RuleFor(x => x.NameEn).NotEmpty().MaximumLength(60);
        // The Stop cascade skips the hex check once NotEmpty fails, so the regex never receives a
        // null colour.
        RuleFor(x => x.Color).Cascade(CascadeMode.Stop).NotEmpty().Must(c => HexPattern.IsMatch(c))
            .WithErrorCode("COLOR_HEX_INVALID")
            .WithMessage("Color must be a 6-digit hex value (#rrggbb).");
        RuleFor(x => x.Icon).NotEmpty().MaximumLength(40);
        RuleFor(x => x.TicketTypeId).NotEmpty().WithMessage("A department must reference a ticket type.");
        RuleFor(x => x.EntryMode).IsInEnum();
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}
