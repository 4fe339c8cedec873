namespace Alnerio.Domain.Identity.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// Tenant-scoped grant linking a UserProfile to a Department, so HR can say
/// "this employee's record is accessible from these departments" and so the Shell
/// department-tile list can filter per (user, branch).
/// 
/// Grants are tenant-wide (not branch-scoped) — a single user can appear in the same
/// department at multiple branches, so the branch dimension is dropped at this layer.
/// The Shell further filters by the user's current branch when computing the tile list.
/// </summary>
public class UserDepartment : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid UserProfileId { get; private set; }
    public Guid DepartmentId { get; private set; }

    private UserDepartment() { }
    private UserDepartment(Guid id) : base(id) { }

    /// <summary>
    /// No duplicate check is made here, so the same (profile, department) pair can be created twice
    /// unless storage prevents it.
    /// </summary>
    public static UserDepartment Create(
        Guid tenantId,
        Guid userProfileId,
        Guid departmentId,
        Guid? id = null)
    {
        var entity = id is { } known ? new UserDepartment(known) : new UserDepartment();
        entity.TenantId = tenantId;
        entity.UserProfileId = userProfileId;
        entity.DepartmentId = departmentId;
        return entity;
    }
}
