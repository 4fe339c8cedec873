using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Lists the customer's supplier returns — filterable by supplier, branch,
/// return-date range, and pending-credit-note; paged. The user holds
/// <c>procurement:view</c>.
/// </summary>
public sealed record ListSupplierReturnsQuery(
    Guid? SupplierId = null,
    Guid? BranchId = null,
    DateOnly? From = null,
    DateOnly? To = null,
    bool AwaitingCreditNote = false,
    int Page = 1,
    int PageSize = 50) : IRequest<PagedResult<SupplierReturnSummaryDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Requires the procurement:view permission, the same one as reading a single return.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
    /// <summary>
    /// Also requires the Procurement feature to be enabled, on top of the permission.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Procurement";
}
