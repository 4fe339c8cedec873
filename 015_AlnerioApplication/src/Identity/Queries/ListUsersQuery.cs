using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Carries the permission as a literal rather than the Permissions constant used by the terminal
/// listing.
/// </summary>
public record ListUsersQuery() : IRequest<List<UserDetailDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "users:manage";
}
