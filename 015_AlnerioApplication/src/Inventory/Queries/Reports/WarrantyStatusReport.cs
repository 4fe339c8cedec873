using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Represents an item with warranty details for the warranty status report.
/// </summary>
public record WarrantyItemDto(
    Guid SerialRecordId,
    Guid InventoryItemId,
    string ItemNameAr,
    string? ItemNameEn,
    string SerialNumber,
    string Status,
    DateTime? WarrantyExpiryDate,
    string WarrantyStatus,
    int? DaysRemaining,
    Guid BranchId,
    Guid? StoreId = null,
    string? StoreName = null);

/// <summary>
/// Represents the warranty summary DTO with counts of items by warranty status.
/// </summary>
public record WarrantySummaryDto(
    int TotalSerials,
    int ActiveWarranty,
    int ExpiringSoon,
    int Expired,
    int NoWarranty,
    int Available = 0);

/// <summary>
/// Represents the complete warranty status report including items and summary.
/// </summary>
public record WarrantyStatusReportDto(
    List<WarrantyItemDto> Items,
    WarrantySummaryDto Summary,
    int TotalCount,
    int Page,
    int PageSize
);

/// <summary>
/// Represents the query object for retrieving warranty status report to generate a warranty status for electronic items serial numbers.
/// </summary>
public record WarrantyStatusQuery(
    int Page = 1,
    int PageSize = 20,
    Guid? ItemId = null,
    string? WarrantyFilter = null,
    Guid? StoreId = null
) : IRequest<WarrantyStatusReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementation keeps this key off the public shape of the query, so it is
    /// reachable only through IRequireFeature. The string must match the feature name the pipeline
    /// checks, and a mismatch denies the request.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Electronics";
    /// <summary>
    /// The same applies to the permission: it must equal the stored permission key exactly, because
    /// a renamed or mistyped value denies every caller.
    /// </summary>
    string IRequirePermission.RequiredPermission => "electronics:view";
}
