/*
 * Defines a request for an inventory shrinkage report covering a window of days (30 by default),
 * optionally narrowed to one branch or store, plus the result shapes it returns: one row per item,
 * a totals summary, the window length and a currency.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Shrinkage Report - shows inventory losses through waste and stock adjustments
/// </summary>
public record ShrinkageReportQuery(
    int Days = 30,
    Guid? BranchId = null,
    Guid? StoreId = null)
    : IRequest<ShrinkageReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit implementations keep these requirement strings off the record's public surface, so
    /// they can be read only through the interface types.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}

public record ShrinkageReportDto(
    List<ShrinkageItemDto> Items,
    ShrinkageSummaryDto Summary,
    int Days,
    string Currency);

/// <summary>
/// The store fields default to null, so rows can be built without store details.
/// </summary>
public record ShrinkageItemDto(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string SKU,
    decimal OpeningStock,
    decimal WasteQuantity,
    decimal AdjustmentLoss,
    decimal TotalShrinkage,
    decimal ShrinkagePercent,
    decimal ShrinkageCost,
    string TopWasteReason,
    Guid? StoreId = null,
    string? StoreName = null,
    List<string>? StoreNames = null);

public record ShrinkageSummaryDto(
    decimal TotalWasteQuantity,
    decimal TotalAdjustmentLoss,
    decimal TotalShrinkage,
    decimal OverallShrinkagePercent,
    decimal TotalShrinkageCost,
    int AffectedItems);
