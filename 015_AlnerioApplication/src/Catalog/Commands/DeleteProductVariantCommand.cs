/*
 * Defines the command that deletes a variant of a product, requiring the catalog:edit permission
 * and marked as auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using FluentValidation;

namespace Alnerio.Application.Catalog.Commands;

public record DeleteProductVariantCommand(
    Guid ProductId,
    Guid VariantId) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class DeleteProductVariantCommandValidator : AbstractValidator<DeleteProductVariantCommand>
{
    public DeleteProductVariantCommandValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty, so a default identifier fails validation.
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.VariantId).NotEmpty();
    }
}
