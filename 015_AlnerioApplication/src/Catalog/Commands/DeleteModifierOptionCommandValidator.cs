/*
 * Rejects an option deletion request when any of its three ids (product, group or option) equals
 * Guid.Empty.
 */
using FluentValidation;

namespace Alnerio.Application.Catalog.Commands;

public class DeleteModifierOptionCommandValidator : AbstractValidator<DeleteModifierOptionCommand>
{
    public DeleteModifierOptionCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.GroupId).NotEmpty();
        RuleFor(x => x.ModifierId).NotEmpty();
    }
}
