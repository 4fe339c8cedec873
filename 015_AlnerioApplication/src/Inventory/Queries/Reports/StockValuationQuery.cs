/*
 * Defines a stock valuation report request and the records it returns: one report holding per-item
 * rows and per-category totals, with the query carrying optional branch, category and store
 * filters.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record StockValuationReportDto(
    List<StockValuationItemDto> Items,
    decimal TotalValue,
    int TotalItems,
    decimal AverageUnitCost,
    List<StockValuationCategoryDto> ByCategory,
    string Currency);

public record StockValuationItemDto(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string SKU,
    string CategoryNameAr,
    string CategoryNameEn,
    decimal CurrentStock,
    string UomName,
    decimal UnitCost,
    decimal StockValue,
    string CostingMethod);

public record StockValuationCategoryDto(
    string CategoryNameAr,
    string CategoryNameEn,
    decimal TotalValue,
    int ItemCount);

public record StockValuationQuery(
    Guid? BranchId = null,
    Guid? CategoryId = null,
    Guid? StoreId = null) : IRequest<StockValuationReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so these requirement strings are reachable only through the
    /// interface types, not as public members of the query record.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}
