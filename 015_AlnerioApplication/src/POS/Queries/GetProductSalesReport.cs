/*
 * Defines the product sales report query, over a date range and an optional branch and gated by
 * reports:view. Its result holds per-product rows with quantity, revenue and percentage, plus
 * totals and a currency.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// A row that omits UnitCode and MinutesSold gets "EA" and null.
/// </summary>
public record ProductSalesItemDto(
    Guid ProductId,
    string NameAr,
    string NameEn,
    string CategoryNameAr,
    string CategoryNameEn,
    decimal QuantitySold,
    decimal Revenue,
    decimal Percentage,
    string UnitCode = "EA",
    int? MinutesSold = null);

public record ProductSalesReportDto(
    List<ProductSalesItemDto> Items,
    decimal TotalRevenue,
    decimal TotalQuantity,
    string Currency);

/// <summary>
/// Implements <see cref="IRequirePermission"/> with the
/// <c>reports:view</c> permission.
/// </summary>
public record GetProductSalesReportQuery(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId) : IRequest<ProductSalesReportDto>, IRequirePermission
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "reports:view";
}
