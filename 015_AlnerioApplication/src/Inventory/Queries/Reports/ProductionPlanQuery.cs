/*
 * Defines the shapes for a production plan report: a mediator request carries products with
 * planned quantities, optionally narrowed to a branch or store, and its reply lists each
 * ingredient's need against stock with summary counts and total cost.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// تقرير خطة الإنتاج — يحسب احتياج المكونات بناءً على منتجات مطلوبة
/// </summary>
public record ProductionPlanQuery(
    List<PlannedProductDto> Products,
    Guid? BranchId = null,
    Guid? StoreId = null
) : IRequest<ProductionPlanResultDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so these feature and permission strings are reachable only through
    /// the interfaces, not as public record members.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}

public record PlannedProductDto(Guid ProductId, int PlannedQuantity);

public record IngredientRequirementDto(
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    decimal RequiredQuantity,
    string UomName,
    decimal CurrentStock,
    decimal Shortage,
    bool IsSufficient,
    decimal EstimatedCost,
    Guid? StoreId = null,
    string? StoreName = null,
    List<string>? StoreNames = null
);

public record ProductionPlanResultDto(
    List<IngredientRequirementDto> Ingredients,
    int TotalIngredients,
    int SufficientCount,
    int ShortageCount,
    decimal TotalEstimatedCost,
    string Currency
);
