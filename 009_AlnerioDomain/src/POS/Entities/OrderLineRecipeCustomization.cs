using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

/// <summary>
/// What the guest did to one recipe ingredient on one order line, snapshotted at add-to-ticket time, with the
/// ingredient's names copied so the line still reads correctly after the recipe changes.
/// </summary>
public class OrderLineRecipeCustomization : Entity, ITenantScoped
{
    /// <summary>
    /// Each row is one action on one recipe ingredient. The originals stay recorded even when the
    /// action swaps in a substitute.
    /// </summary>
    public Guid TenantId { get; set; }
    public Guid OrderLineId { get; private set; }
    public Guid ProductRecipeId { get; private set; }
    public Guid OriginalInventoryItemId { get; private set; }
    public string OriginalNameAr { get; private set; } = string.Empty;
    public string OriginalNameEn { get; private set; } = string.Empty;
    /// <summary>
    /// Copied at add-to-ticket time in OriginalUomId's unit, so later recipe edits do not change
    /// what this line shows.
    /// </summary>
    public decimal OriginalQuantity { get; private set; }

    /// <summary>
    /// The unit of the original ingredient's quantity.
    /// </summary>
    public Guid OriginalUomId { get; private set; }
    public RecipeCustomizationAction Action { get; private set; }

    // The ingredient drawn instead of the original, when there is one.
    public Guid? SubstituteInventoryItemId { get; private set; }
    public string? SubstituteNameAr { get; private set; }
    public string? SubstituteNameEn { get; private set; }
    /// <summary>
    /// The amount already added into the owning line's CustomizationTotal; changing it here would
    /// not update the line's price.
    /// </summary>
    public decimal PriceAdjustment { get; private set; }
    private OrderLineRecipeCustomization() { }

    /// <summary>
    /// The constructor takes every field as given, so a substitute's id and names can be null
    /// whatever the action.
    /// </summary>
    internal OrderLineRecipeCustomization(Guid tenantId, Guid orderLineId, Guid productRecipeId,
        Guid originalInventoryItemId, string originalNameAr, string originalNameEn,
        decimal originalQuantity, Guid originalUomId,
        RecipeCustomizationAction action, Guid? substituteInventoryItemId,
        string? substituteNameAr, string? substituteNameEn, decimal priceAdjustment)
    {
        TenantId = tenantId;
        OrderLineId = orderLineId;
        ProductRecipeId = productRecipeId;
        OriginalInventoryItemId = originalInventoryItemId;
        OriginalNameAr = originalNameAr;
        OriginalNameEn = originalNameEn;
        OriginalQuantity = originalQuantity;
        OriginalUomId = originalUomId;
        Action = action;
        SubstituteInventoryItemId = substituteInventoryItemId;
        SubstituteNameAr = substituteNameAr;
        SubstituteNameEn = substituteNameEn;
        PriceAdjustment = priceAdjustment;
    }
}
