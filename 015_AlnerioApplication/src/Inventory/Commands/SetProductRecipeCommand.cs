namespace Alnerio.Application.Inventory.Commands;

using FluentValidation;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

// RecipeLineRequest and the request record (inventory:manage, Inventory feature, audited) are declared
// in SetProductRecipe.cs.

/// <summary>
/// Validates the SetProductRecipeCommand.
/// Ensures product ID is provided, lines are valid, and no duplicate inventory items exist.
/// </summary>
public class SetProductRecipeCommandValidator : AbstractValidator<SetProductRecipeCommand>
{
    public SetProductRecipeCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, not just a missing value.
        RuleFor(x => x.ProductId)
            .NotEmpty()
            .WithMessage("Product ID is required.");

        RuleFor(x => x.Lines)
            .NotNull()
            .WithMessage("Recipe lines are required.");

        // Runs per line; an empty list passes every rule here, so an empty recipe is accepted.
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.InventoryItemId)
                .NotEmpty()
                .WithMessage("Inventory item ID is required.");

            // Zero and negative quantities fail; any positive fraction such as 0.25 passes.
            line.RuleFor(l => l.Quantity)
                .GreaterThan(0)
                .WithMessage("Quantity must be greater than zero.");

            line.RuleFor(l => l.UomId)
                .NotEmpty()
                .WithMessage("Unit of measurement ID is required.");
        });

        // Skips when Lines is null so only the NotNull rule reports it. Two lines sharing an item
        // ID fail even if their units differ, e.g. three lines with two distinct IDs give 2 != 3.
        RuleFor(x => x.Lines)
            .Must(lines => lines == null || lines.Select(l => l.InventoryItemId).Distinct().Count() == lines.Count)
            .WithMessage("Duplicate inventory items are not allowed in recipe lines.")
            .WithErrorCode("RECIPE_LINES_DUPLICATE");
    }
}
