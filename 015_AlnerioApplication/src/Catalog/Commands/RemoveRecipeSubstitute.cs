/*
 * Removes one substitute option from a recipe line: the command declares the "inventory:manage"
 * permission, and the validator rejects empty ids. The handler loads the recipe with its
 * substitutes, leaves the removal to the recipe entity, then saves.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>Deletes a substitute option from a recipe line.</summary>
public record RemoveRecipeSubstituteCommand(Guid ProductId, Guid ProductRecipeId, Guid OptionId) :
    IRequest<Unit>, IAuditableCommand, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "inventory:manage";
}

public class RemoveRecipeSubstituteCommandValidator : FluentValidation.AbstractValidator<RemoveRecipeSubstituteCommand>
{
    public RemoveRecipeSubstituteCommandValidator()
    {
        // NotEmpty on a Guid fails for Guid.Empty, so an all-zero id is rejected.
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.ProductRecipeId).NotEmpty();
        RuleFor(x => x.OptionId).NotEmpty();
    }
}

public class RemoveRecipeSubstituteCommandHandler(ITenantDbContext db) :
    IRequestHandler<RemoveRecipeSubstituteCommand, Unit>
{
    public async Task<Unit> Handle(RemoveRecipeSubstituteCommand request, CancellationToken ct)
    {
        // Including Substitutes loads the collection so the entity can remove from it. Requiring
        // both ids means a recipe that belongs to another product throws NotFoundException.
        var recipe = await db.ProductRecipes
                .Include(r => r.Substitutes)
                .FirstOrDefaultAsync(r => r.Id == request.ProductRecipeId && r.ProductId == request.ProductId, ct)
            ?? throw new NotFoundException(nameof(ProductRecipe), request.ProductRecipeId);

        recipe.RemoveSubstitute(request.OptionId);
        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
