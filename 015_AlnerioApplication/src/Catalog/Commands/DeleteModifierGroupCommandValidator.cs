/*
 * Rejects a group deletion request whose product id or group id is the empty Guid.
 */
using FluentValidation;

namespace Alnerio.Application.Catalog.Commands;

public class DeleteModifierGroupCommandValidator : AbstractValidator<DeleteModifierGroupCommand>
{
    public DeleteModifierGroupCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.GroupId).NotEmpty();
    }
}
