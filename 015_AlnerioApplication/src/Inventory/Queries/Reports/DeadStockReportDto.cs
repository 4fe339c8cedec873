/*
 * Defines the request and result shapes for a dead-stock report: DeadStockQuery goes through the
 * mediator and is answered with a DeadStockReportDto of per-item rows plus totals, while declaring
 * the feature and permission it requires.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record DeadStockReportDto(
    List<DeadStockItemDto> Items,
    int TotalDeadItems,
    decimal TotalDeadValue,
    int DaysThreshold
);

public record DeadStockItemDto(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string SKU,
    string CategoryNameAr,
    string CategoryNameEn,
    decimal CurrentStock,
    string UomName,
    decimal StockValue,
    DateTime? LastSaleDate,
    int DaysSinceLastSale,
    Guid? StoreId = null,
    string? StoreName = null,
    List<string>? StoreNames = null
);

/// <summary>
/// Omitted arguments give a 60-day threshold and null branch and store.
/// </summary>
public record DeadStockQuery(
    int DaysThreshold = 60,
    Guid? BranchId = null,
    Guid? StoreId = null
) : IRequest<DeadStockReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit implementations are reachable only through the interfaces and have no backing
    /// fields, so they stay out of record equality and printing.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}
