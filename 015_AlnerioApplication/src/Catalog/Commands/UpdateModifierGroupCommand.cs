/*
 * Defines the request to edit one modifier group on a product, gated by the catalog:edit
 * permission, and the rules its fields must pass before handling. Both ids must be set, the Arabic
 * name is required, and both names are capped at 300 characters.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record UpdateModifierGroupCommand(
    Guid ProductId,
    Guid GroupId,
    string NameAr,
    string NameEn,
    bool IsRequired,
    bool AllowMultiple,
    int MinSelections,
    int MaxSelections,
    int SortOrder) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>RBAC gate for modifier group edit mutations.</summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class UpdateModifierGroupCommandValidator : AbstractValidator<UpdateModifierGroupCommand>
{
    public UpdateModifierGroupCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.GroupId).NotEmpty();
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic group name is required.").MaximumLength(300);
        RuleFor(x => x.NameEn).MaximumLength(300);
        RuleFor(x => x.MinSelections).GreaterThanOrEqualTo(0);
        // A maximum of 0 means no limit, so min 2 with max 0 passes, min 2 with max 3 passes, and
        // min 2 with max 1 fails with code MAX_SELECTIONS_BELOW_MIN.
        RuleFor(x => x.MaxSelections).GreaterThanOrEqualTo(0)
            .Must((cmd, max) => max == 0 || max >= cmd.MinSelections)
            .WithMessage("Max selections must be 0 (no limit) or >= min selections.")
            .WithErrorCode("MAX_SELECTIONS_BELOW_MIN");
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}
