/*
 * Describes one ingredient line of a product: which inventory item, how much of it and in which
 * unit. It also records whether the ingredient may be removed, at what price change, and which
 * other items may replace it. The substitutes live in a private list that AddSubstitute,
 * UpdateSubstitute and RemoveSubstitute change and that LoadSubstitutes replaces as a whole.
 * TenantId must be set before AddSubstitute, because each new option copies it at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Inventory.Aggregates;

namespace Alnerio.Domain.Inventory.Entities;

/// <summary>
/// Unlike the other entities here, this class does not derive from Entity and declares its own Id.
/// </summary>
public class ProductRecipe : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ProductId { get; set; }
    public Guid InventoryItemId { get; set; }
    public decimal Quantity { get; set; }
    public Guid UomId { get; set; }
    /// <summary>
    /// Set by AllowRemoval and cleared to null by DisallowRemoval. Any value is stored, including
    /// zero or a negative one.
    /// </summary>
    public decimal? RemovalPriceAdjustment { get; private set; }

    public InventoryItem? InventoryItem { get; set; }
    private readonly List<RecipeSubstituteOption> _substitutes = new();
    public IReadOnlyList<RecipeSubstituteOption> Substitutes => _substitutes.AsReadOnly();

    public static ProductRecipe Create(
        Guid productId, Guid inventoryItemId, decimal quantity, Guid uomId,
        Guid? id = default)
    {
        // Create leaves TenantId empty and does no validation on the quantity or the ids.
        return new ProductRecipe
        {
            Id = id ?? Guid.NewGuid(),
            ProductId = productId,
            InventoryItemId = inventoryItemId,
            Quantity = quantity,
            UomId = uomId
        };
    }

    public void AllowRemoval(decimal priceAdjustment)
    {
        RemovalPriceAdjustment = priceAdjustment;
    }

    public void DisallowRemoval()
    {
        RemovalPriceAdjustment = null;
    }

    /// <summary>
    /// Replaces the whole list without the duplicate and same-item checks that AddSubstitute makes.
    /// </summary>
    internal void LoadSubstitutes(IEnumerable<RecipeSubstituteOption> substitutes)
    {
        _substitutes.Clear();
        _substitutes.AddRange(substitutes);
    }

    public RecipeSubstituteOption AddSubstitute(
        Guid substituteInventoryItemId, decimal priceAdjustment, int sortOrder)
    {
        if (substituteInventoryItemId == InventoryItemId)
            throw new DomainException(
                "SUBSTITUTE_SAME_AS_ORIGINAL",
                "Substitute must be different from the original ingredient.");

        if (_substitutes.Any(s => s.SubstituteInventoryItemId == substituteInventoryItemId))
            throw new DomainException(
                "DUPLICATE_SUBSTITUTE",
                "This inventory item is already an allowed substitute for this ingredient.");

        var option = RecipeSubstituteOption.Create(
            Id, substituteInventoryItemId, priceAdjustment, sortOrder);

        option.TenantId = TenantId;

        _substitutes.Add(option);
        return option;
    }

    public void RemoveSubstitute(Guid optionId)
    {
        // An unknown option id is ignored here, whereas UpdateSubstitute throws for one.
        var option = _substitutes.FirstOrDefault(s => s.Id == optionId);
        if (option is not null)
            _substitutes.Remove(option);
    }

    public void UpdateSubstitute(Guid optionId, decimal priceAdjustment, int sortOrder)
    {
        var option = _substitutes.FirstOrDefault(s => s.Id == optionId)
            ?? throw new DomainException(
                "SUBSTITUTE_NOT_FOUND",
                $"Substitute option {optionId} does not exist on this recipe.");

        option.PriceAdjustment = priceAdjustment;
        option.SortOrder = sortOrder;
    }
}
