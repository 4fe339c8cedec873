using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Query to get batch-level expiry report.
/// </summary>
public record BatchExpiryReportQuery(
    Guid? BranchId = null,
    Guid? ItemId = null,
    string? StatusFilter = null,
    Guid? StoreId = null) : IRequest<BatchExpiryReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementation keeps the feature key off the record's public surface and
    /// out of its equality and printed output; only code that sees the query as IRequireFeature
    /// reads it.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    /// <summary>
    /// The permission string must match the one the permission check compares against, so renaming
    /// it here silently denies or changes access to this report.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}

/// <summary>
/// A single batch's expiry status for the expiry report.
/// </summary>
public record BatchExpiryItemDto(
    Guid BatchStockId,
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    string SKU,
    string? BatchNumber,
    DateTime? ExpiryDate,
    decimal RemainingQuantity,
    decimal CostPerUnit,
    decimal BatchValue,
    string ExpiryStatus,
    int? DaysUntilExpiry,
    Guid? StoreId = null,
    string? StoreName = null);

/// <summary>
/// Summary counts for batch expiry report.
/// </summary>
public record BatchExpirySummaryDto(
    int TotalBatches,
    int ExpiredCount,
    int CriticalCount,
    int WarningCount,
    int OkCount,
    int NoExpiryCount,
    decimal ExpiredValue,
    decimal AtRiskValue);

/// <summary>
/// Complete batch expiry report result.
/// </summary>
public record BatchExpiryReportDto(
    List<BatchExpiryItemDto> Items,
    BatchExpirySummaryDto Summary);
