/*
 * Defines the request to edit one modifier option, identified by product, group and option ids,
 * along with the validation rules it must pass.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record UpdateModifierOptionCommand(
    Guid ProductId,
    Guid GroupId,
    Guid ModifierId,
    string NameAr,
    string? NameEn,
    decimal PriceAdjustment,
    int SortOrder
) : IRequest, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The explicit implementation exposes this permission string only through the interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class UpdateModifierOptionCommandValidator : AbstractValidator<UpdateModifierOptionCommand>
{
    public UpdateModifierOptionCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.GroupId).NotEmpty();
        RuleFor(x => x.ModifierId).NotEmpty();
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic option name is required.").MaximumLength(300);
        // A null English name passes, since only its length is limited.
        RuleFor(x => x.NameEn).MaximumLength(300);
        // PriceAdjustment has no rule, so zero and negative adjustments pass.
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}
