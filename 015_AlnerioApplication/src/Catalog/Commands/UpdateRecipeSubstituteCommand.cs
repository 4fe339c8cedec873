/*
 * Changes the price adjustment and sort order of one substitute option on a product recipe, and
 * requires the inventory:manage permission. The handler loads the recipe together with its
 * Substitutes, lets the recipe entity apply the change through UpdateSubstitute, then saves.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public record UpdateRecipeSubstituteCommand(
    Guid ProductId,
    Guid ProductRecipeId,
    Guid OptionId,
    decimal PriceAdjustment,
    int SortOrder) : IRequest, IAuditableCommand, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "inventory:manage";
}

public class UpdateRecipeSubstituteCommandValidator : AbstractValidator<UpdateRecipeSubstituteCommand>
{
    public UpdateRecipeSubstituteCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.ProductRecipeId).NotEmpty();
        RuleFor(x => x.OptionId).NotEmpty();
        // PriceAdjustment has no rule, so any decimal, including a negative one, passes
        // validation.
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}

public class UpdateRecipeSubstituteCommandHandler : IRequestHandler<UpdateRecipeSubstituteCommand>
{
    private readonly ITenantDbContext _db;

    public UpdateRecipeSubstituteCommandHandler(ITenantDbContext db) => _db = db;

    public async Task<Unit> Handle(UpdateRecipeSubstituteCommand request, CancellationToken ct)
    {
        // Substitutes are loaded eagerly so the collection is populated when UpdateSubstitute
        // runs. A recipe whose ProductId differs from the request's is reported as not found.
        var recipe = await _db.ProductRecipes
            .Include(r => r.Substitutes)
            .FirstOrDefaultAsync(r => r.Id == request.ProductRecipeId && r.ProductId == request.ProductId, ct)
            ?? throw new NotFoundException(nameof(ProductRecipe), request.ProductRecipeId);

        recipe.UpdateSubstitute(request.OptionId, request.PriceAdjustment, request.SortOrder);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
