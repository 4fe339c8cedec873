/*
 * Requests one page of RMA request DTOs, optionally filtered by status and item, and declares the
 * rma:manage permission it needs.
 */
namespace Alnerio.Application.Inventory.Queries.Reports;

using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

public record RmaListQuery(
    int Page = 1,
    int PageSize = 20,
    string? Status = null,
    Guid? ItemId = null)
    : IRequest<PagedResult<RmaRequestDto>>, IRequirePermission
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string can be read only
    /// through IRequirePermission, not as a member of the query itself.
    /// </summary>
    string IRequirePermission.RequiredPermission => "rma:manage";
}
