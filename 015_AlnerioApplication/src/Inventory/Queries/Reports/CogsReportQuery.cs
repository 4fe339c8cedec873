/*
 * Describes a report request over a date range, optionally narrowed by branch and category, and
 * the revenue, cost and profit records it returns.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record CogsReportQuery(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId = null,
    Guid? CategoryId = null) : IRequest<CogsReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit implementation keeps these strings off the record's public members, so they are
    /// reachable only through the interfaces.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}

/// <summary>
/// A single Currency string applies to every amount in the report.
/// </summary>
public record CogsReportDto(
    List<CogsItemDto> Items,
    decimal TotalRevenue,
    decimal TotalCogs,
    decimal TotalProfit,
    decimal OverallMarginPercent,
    List<CogsCategoryDto> ByCategory,
    string Currency);

public record CogsCategoryDto(
    string CategoryNameAr,
    string CategoryNameEn,
    decimal Revenue,
    decimal TotalCogs,
    decimal GrossProfit);
