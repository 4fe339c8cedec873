/*
 * Adds a substitute ingredient to one line of a product recipe. The handler loads that recipe line
 * together with its existing substitute options. It then checks that the original and substitute
 * inventory items both exist and share a base unit. The recipe builds the new option, which is
 * added to its own set and saved, and the new id is returned.
 */
using FluentValidation;
using Alnerio.Application.Catalog.Queries;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public record AddRecipeSubstituteCommand(
    Guid ProductId,
    Guid ProductRecipeId,
    Guid SubstituteInventoryItemId,
    decimal PriceAdjustment,
    int SortOrder) : IRequest<Guid>, IAuditableCommand, IRequirePermission
{
    /// <summary>
    /// This command needs the inventory permission, not the catalog one.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";
}

public class AddRecipeSubstituteCommandValidator : AbstractValidator<AddRecipeSubstituteCommand>
{
    public AddRecipeSubstituteCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.ProductRecipeId).NotEmpty();
        RuleFor(x => x.SubstituteInventoryItemId).NotEmpty();
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}

public class AddRecipeSubstituteCommandHandler : IRequestHandler<AddRecipeSubstituteCommand, Guid>
{
    private readonly ITenantDbContext db;

    public AddRecipeSubstituteCommandHandler(ITenantDbContext db)
    {
        this.db = db;
    }

    public async Task<Guid> Handle(AddRecipeSubstituteCommand request, CancellationToken ct)
    {
        // The recipe must match both ids, so a recipe id that belongs to another product gives
        // NotFound.
        var recipe = await db.ProductRecipes
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == request.ProductRecipeId && r.ProductId == request.ProductId, ct)
            ?? throw new NotFoundException(nameof(ProductRecipe), request.ProductRecipeId);

        var options = await db.RecipeSubstituteOptions
            .AsNoTracking()
            .Where(o => o.ProductRecipeId == request.ProductRecipeId)
            .ToListAsync(ct);
        // The existing options are attached to the untracked recipe so that AddSubstitute works
        // against its current substitutes.
        recipe.LoadSubstitutes(options);

        var originalBaseUomId = await db.InventoryItems
            .AsNoTracking()
            .Where(i => i.Id == recipe.InventoryItemId)
            .Select(i => i.BaseUomId)
            .FirstOrDefaultAsync(ct);
        // A projected Guid from FirstOrDefaultAsync is Guid.Empty when no row matches, so
        // Guid.Empty is treated as a missing item.
        if (originalBaseUomId == Guid.Empty)
            throw new NotFoundException(nameof(InventoryItem), recipe.InventoryItemId);

        var substituteBaseUomId = await db.InventoryItems
            .AsNoTracking()
            .Where(i => i.Id == request.SubstituteInventoryItemId)
            .Select(i => i.BaseUomId)
            .FirstOrDefaultAsync(ct);
        if (substituteBaseUomId == Guid.Empty)
            throw new NotFoundException(nameof(InventoryItem), request.SubstituteInventoryItemId);
        // Items whose base unit ids differ are rejected with a coded DomainException before
        // anything is added.
        if (substituteBaseUomId != originalBaseUomId)
            throw new Domain.Common.DomainException(
                "SUBSTITUTE_UOM_INCOMPATIBLE",
                "Substitute base unit must match the original ingredient's base unit.");

        var option = recipe.AddSubstitute(
            request.SubstituteInventoryItemId,
            request.PriceAdjustment,
            request.SortOrder);

        // The recipe is untracked, so the option must be added to its set explicitly for
        // SaveChangesAsync to insert it.
        db.RecipeSubstituteOptions.Add(option);
        await db.SaveChangesAsync(ct);
        return option.Id;
    }
}
