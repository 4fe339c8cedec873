using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Query for shift waste/spoilage report.
/// Shows wasted/spoiled items during a shift and their impact on sales.
/// </summary>
public record ShiftWasteQuery(
    Guid? ShiftId = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? BranchId = null
) : IRequest<ShiftWasteReportDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Checked through IRequireFeature, so the query is only reachable when the "Inventory" feature
    /// is enabled.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    /// <summary>
    /// Also gated by the "reports:view" permission; both checks apply together.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
