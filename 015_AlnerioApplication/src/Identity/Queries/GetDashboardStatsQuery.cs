/*
 * Declares the dashboard statistics query, which yields a DashboardStatsDto and requires the
 * "reports:view" permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Queries;

public record GetDashboardStatsQuery : IRequest<DashboardStatsDto>, IRequirePermission
{
    /// <summary>
    /// Because the interface is implemented explicitly, the permission string can only be read
    /// through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
