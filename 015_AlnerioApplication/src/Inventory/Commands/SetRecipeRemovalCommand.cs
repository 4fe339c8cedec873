/*
 * Validates and handles a request that turns removal on or off for one product recipe. The handler
 * loads the recipe matching both ids and fails with NotFound otherwise. It then either allows
 * removal with the given price adjustment or disallows it, and saves.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Commands;

public record SetRecipeRemovalCommand(
    Guid ProductId,
    Guid ProductRecipeId,
    decimal? RemovalPriceAdjustment) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "inventory:manage";
}

public class SetRecipeRemovalCommandValidator : AbstractValidator<SetRecipeRemovalCommand>
{
    public SetRecipeRemovalCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.ProductRecipeId).NotEmpty();
    }
}

public class SetRecipeRemovalCommandHandler(ITenantDbContext db)
    : IRequestHandler<SetRecipeRemovalCommand, Unit>
{
    /// <summary>
    /// A present adjustment, including 0, enables removal; for example, 0m allows removal with no
    /// price change, and only null disables it.
    /// </summary>
    public async Task<Unit> Handle(SetRecipeRemovalCommand request, CancellationToken ct)
    {
        // Matching on ProductId too means a recipe id that belongs to a different product is
        // reported as not found.
        var recipe = await db.ProductRecipes
            .FirstOrDefaultAsync(r => r.Id == request.ProductRecipeId && r.ProductId == request.ProductId, ct)
            ?? throw new NotFoundException("ProductRecipe", request.ProductRecipeId);

        // Null price adjustment is the off-switch.
        if (request.RemovalPriceAdjustment is { } adjustment)
            recipe.AllowRemoval(adjustment);
        else
            recipe.DisallowRemoval();

        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
