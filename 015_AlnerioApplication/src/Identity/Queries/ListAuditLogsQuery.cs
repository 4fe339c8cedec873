/*
 * Requests one page of audit log entries (page 1 of 50 by default), optionally filtered by action,
 * user and date range. Callers need the "settings:manage" permission.
 */
using Alnerio.Application.Identity.DTOs;

namespace Alnerio.Application.Identity.Queries;

public record ListAuditLogsQuery(
    int Page = 1,
    int PageSize = 50,
    string? Action = null,
    Guid? UserId = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    string? Actions = null) : Alnerio.Mediation.IRequest<Alnerio.Application.Common.Models.PagedResult<AuditLogDto>>, Alnerio.Application.Common.Behaviors.IRequirePermission
{
    string Alnerio.Application.Common.Behaviors.IRequirePermission.RequiredPermission => "settings:manage";
}
