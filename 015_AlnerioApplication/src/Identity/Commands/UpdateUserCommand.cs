/*
 * Request to update a user by Id that returns a UserDetailDto and is marked auditable;
 * DepartmentIdsProvided is a flag kept separately from the nullable DepartmentIds list.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Command to update an existing user in the Identity module.
/// </summary>
public record UpdateUserCommand(
    Guid Id,
    string? FullName,
    Guid? BranchId,
    List<string>? Permissions,
    Guid? RoleId = null,
    string? StartupScreen = null,
    bool DepartmentIdsProvided = false,
    List<Guid>? DepartmentIds = null) : IRequest<UserDetailDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation, so the permission is readable only through an IRequirePermission
    /// reference.
    /// </summary>
    string? IRequirePermission.RequiredPermission => "users:edit";
}
