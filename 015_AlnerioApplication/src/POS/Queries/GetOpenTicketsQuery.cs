using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Paged view of currently-active tickets, optionally narrowed by branch,
/// StatusGroupId or StatusId. Authorisation is "either pos:create_ticket or
/// pos:receive_payment": both the ordering cashier and the paying cashier
/// need the same live register list.
/// </summary>
public record GetOpenTicketsQuery(
    Guid? BranchId = null,
    int Page = 1,
    int PageSize = 50,
    Guid? StatusGroupId = null,
    Guid? StatusId = null,
    bool StatusNone = false
) : IRequest<PagedResult<TicketSummaryDto>>, IRequireAnyPermission
{
    /// <summary>
    /// Required by the base permission interface; the any-of list below names this same permission
    /// plus pos:receive_payment.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        ["pos:create_ticket", "pos:receive_payment"];
}
