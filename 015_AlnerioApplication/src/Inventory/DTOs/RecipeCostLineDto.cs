namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// <c>RecipeCostLineDto</c> - one row in the recipe-cost breakdown.
/// Carries the item's bilingual name, the quantity per recipe and its
/// UoM, the cost per unit and the resulting line cost.
/// </summary>
public record RecipeCostLineDto(
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    decimal QuantityPerRecipe,
    string UomName,
    decimal CostPerUnit,
    decimal LineCost);
