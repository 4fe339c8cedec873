namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// DTO لتقرير تكلفة الوصفة (Cost Breakdown)
/// يعرض تفاصيل تكوين تكلفة الصنف المباع (COGS per cup)
/// </summary>
public record RecipeCostDto(
    Guid ProductId,
    string ProductNameAr,
    string ProductNameEn,
    decimal SellingPrice,
    decimal TotalIngredientCost,
    decimal FoodCostPercent,
    decimal ContributionMargin,
    List<RecipeCostLineDto> Ingredients);
