using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Returns the ticket status board for a POS group, optionally
/// narrowed to a single branch.
/// </summary>
public record GetTicketStatusBoardQuery(Guid GroupId, Guid? BranchId = null)
    : IRequest<TicketStatusBoardDto>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation keeps the permission off the public record shape; only the
    /// permission pipeline reads it.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
