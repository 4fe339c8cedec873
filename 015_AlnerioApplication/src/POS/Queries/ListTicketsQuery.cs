/*
 * Describes a request for one page of ticket summaries, filtered by state, branch, date range and
 * status, that declares the permission it requires.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Models;
using Alnerio.Application.POS.DTOs;
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Every parameter has a default, so an empty query asks for page 1 of 20 with every filter null or
/// false.
/// </summary>
public record ListTicketsQuery(
    int Page = 1,
    int PageSize = 20,
    TicketState? State = null,
    Guid? BranchId = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? StatusGroupId = null,
    Guid? StatusId = null,
    bool StatusNone = false,
    bool ClosedToday = false) : IRequest<PagedResult<TicketSummaryDto>>, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementation, so this string is readable only through
    /// IRequirePermission, not as a member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
