/*
 * Defines a parameterless request for the role list that declares "roles:manage" as its required
 * permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Queries;

public record ListRolesQuery : IRequest<List<RoleDto>>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation, so the permission string is reachable only through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "roles:manage";
}
