/*
 * Request for a paged list of customer returns, filterable by status, branch and ticket, that
 * declares procurement:view as its required permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Queries;

public record ListCustomerReturnsQuery(
    int Page = 1,
    int PageSize = 50,
    string? Status = null,
    Guid? BranchId = null,
    Guid? TicketId = null) : IRequest<PagedResult<CustomerReturnDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "procurement:view";
}
