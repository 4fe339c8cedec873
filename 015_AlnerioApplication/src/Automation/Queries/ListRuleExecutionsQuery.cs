/*
 * Requests one page of rule execution logs, by default page 1 with 50 entries, optionally filtered
 * by rule id and status; needs settings:manage.
 */
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Queries;

/// <summary>Paginated, filterable view of rule runs.</summary>
public partial record ListRuleExecutionsQuery(
    int Page = 1, int PageSize = 50, Guid? RuleId = null, string? Status = null)
    : IRequest<PagedResult<RuleExecutionLogDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
