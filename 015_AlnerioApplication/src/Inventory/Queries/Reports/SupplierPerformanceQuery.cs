/*
 * Declares a supplier performance report request whose lookback window in days defaults to 90 and
 * whose response is the report record below, which holds per-supplier rows and overall totals.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

// ===== Query =====
public record SupplierPerformanceQuery(int Days = 90)
    : IRequest<SupplierPerformanceReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// The explicit implementations keep the feature and permission names off the record's public
    /// members, so they can only be read through the interfaces.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}

// ===== Item DTO =====
public record SupplierPerformanceItemDto(
    Guid SupplierId, string NameAr, string NameEn,
    int TotalOrders, int CompletedOrders, int CancelledOrders,
    decimal TotalOrderValue, decimal FulfillmentRate, decimal AvgLeadTimeDays,
    int TotalLinesOrdered, int TotalLinesReceived);

public record SupplierPerformanceReportDto(
    List<SupplierPerformanceItemDto> Items,
    int TotalSuppliers,
    decimal OverallFulfillmentRate,
    decimal OverallAvgLeadTime,
    int Days);
