/*
 * Carries an inventory turnover report request, a day window defaulting to 30 with optional branch
 * and store filters, and its result: per-item rows plus fast, normal and slow mover counts.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record TurnoverItemDto(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string SKU,
    decimal AverageStock,
    decimal TotalSold,
    decimal TurnoverRatio,
    string Classification,
    Guid? StoreId = null,
    string? StoreName = null,
    List<string>? StoreNames = null
);

public record InventoryTurnoverReportDto(
    List<TurnoverItemDto> Items,
    decimal AverageTurnover,
    int FastMovers,
    int NormalMovers,
    int SlowMovers,
    int Days
);

public record InventoryTurnoverQuery(
    int Days = 30,
    Guid? BranchId = null,
    Guid? StoreId = null
) : IRequest<InventoryTurnoverReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit implementations, so these strings are reachable only through the interfaces, not as
    /// public query properties.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}
