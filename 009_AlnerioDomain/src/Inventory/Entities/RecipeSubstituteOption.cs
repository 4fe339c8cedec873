/*
 * Describes one allowed replacement item for a recipe ingredient, with a price adjustment and a
 * sort order. Create passes the chosen or newly made id to the Entity base constructor and fills
 * in the other fields. It leaves TenantId unset; ProductRecipe.AddSubstitute copies the tenant in.
 */
using System;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Inventory.Aggregates;

namespace Alnerio.Domain.Inventory.Entities;

public class RecipeSubstituteOption : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid ProductRecipeId { get; set; }
    public Guid SubstituteInventoryItemId { get; set; }
    public decimal PriceAdjustment { get; set; }
    public int SortOrder { get; set; }

    public InventoryItem? SubstituteInventoryItem { get; set; }

    private RecipeSubstituteOption()
    {
    }

    private RecipeSubstituteOption(Guid id) : base(id)
    {
    }

    public static RecipeSubstituteOption Create(
        Guid productRecipeId, Guid substituteInventoryItemId,
        decimal priceAdjustment, int sortOrder, Guid? id = null)
    {
        // A supplied id is kept; without one, a new Guid is generated.
        var option = id.HasValue ? new RecipeSubstituteOption(id.Value)
            : new RecipeSubstituteOption(Guid.NewGuid());
        option.ProductRecipeId = productRecipeId;
        option.SubstituteInventoryItemId = substituteInventoryItemId;
        option.PriceAdjustment = priceAdjustment;
        option.SortOrder = sortOrder;
        return option;
    }
}
