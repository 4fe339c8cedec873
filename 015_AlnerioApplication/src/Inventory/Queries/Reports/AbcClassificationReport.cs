/*
 * Defines the request and result shapes for an ABC inventory report. The query carries a usage
 * window in days, which defaults to 90, and an optional branch. The result pairs per-item rows
 * with class counts, values and percentages, plus the total value.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record AbcItemDto(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string SKU,
    string? CategoryNameAr,
    string? CategoryNameEn,
    decimal AnnualUsageValue,
    decimal CumulativePercent,
    string Classification // A, B, or C
);

public record AbcSummaryDto(
    int ClassACount,
    decimal ClassAValue,
    decimal ClassAPercent,
    int ClassBCount,
    decimal ClassBValue,
    decimal ClassBPercent,
    int ClassCCount,
    decimal ClassCValue,
    decimal ClassCPercent
);

public record AbcClassificationReportDto(
    List<AbcItemDto> Items,
    AbcSummaryDto Summary,
    decimal TotalValue,
    int Days,
    string? Currency
);

/// <summary>
/// Query to generate ABC Classification Report (ABC Analysis).
/// </summary>
public record AbcClassificationQuery(
    int Days = 90, // The period of usage to analyze
    Guid? BranchId = null
) : IRequest<AbcClassificationReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// These are explicit interface implementations, so the feature and permission strings can be
    /// read only through IRequireFeature and IRequirePermission, not as public members of the
    /// query.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "reports:view";
}
