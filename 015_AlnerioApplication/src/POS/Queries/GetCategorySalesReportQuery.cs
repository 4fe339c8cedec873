using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// A single row in the category sales report.
/// </summary>
public record CategorySalesItemDto(
    Guid? CategoryId,
    string? NameAr,
    string? NameEn,
    decimal QuantitySold,
    decimal Revenue,
    decimal Percentage);

/// <summary>
/// Sales summary grouped by product category.
/// </summary>
public record CategorySalesReportDto(
    List<CategorySalesItemDto> Items,
    decimal TotalRevenue,
    decimal TotalQuantity,
    string Currency);

/// <summary>
/// Returns a breakdown of sales quantity and revenue by product category
/// for a date range and an optional branch.
/// </summary>
public record GetCategorySalesReportQuery(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId) : IRequest<CategorySalesReportDto>, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementation keeps the permission key off the record's public surface;
    /// the requirement is read only through IRequirePermission, and renaming the string changes
    /// which permission grants access to this report.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
