/*
 * A request to create a user that returns a UserDetailDto, requires the "users:create" permission
 * and is marked for the audit trail.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

public record CreateUserCommand(
    string Email,
    string FullName,
    string Password,
    Guid? BranchId,
    List<string> Permissions,
    Guid? RoleId = null,
    string? StartupScreen = null,
    List<Guid>? DepartmentIds = null) : IRequest<UserDetailDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission is only reachable through an IRequirePermission
    /// reference.
    /// </summary>
    string IRequirePermission.RequiredPermission => "users:create";
}
