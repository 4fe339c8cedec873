namespace Alnerio.Domain.Identity.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// Per-tenant presence of a global User. One row per (Tenant, User). Carries the
/// tenant's view of the user: branch, permissions, full name (per-tenant
/// identity), and active state. Removing this row "fires" the user from the
/// tenant without deleting the global identity, so a person keeps their login
/// for any other tenant they belong to.
/// </summary>
public class UserProfile : Entity, ITenantScoped, IAuditable
{
    public Guid TenantId { get; set; }
    public Guid? BranchId { get; private set; }
    public Guid? RoleId { get; private set; }
    public string FullName { get; private set; } = string.Empty;
    /// <summary>
    /// The list passed to Create or Update is kept as the same instance, not copied, so later
    /// changes to it by the caller also change this profile's permissions.
    /// </summary>
    public List<string> Permissions { get; private set; } = new();
    public bool IsActive { get; private set; } = true;
    public string? StartupScreen { get; private set; }
    public Guid? LastDepartmentId { get; private set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    private UserProfile() { }
    private UserProfile(Guid id) : base(id) { }

    public static UserProfile Create(
        Guid tenantId,
        string fullName,
        Guid? branchId,
        List<string> permissions,
        string createdBy,
        Guid? id = null,
        string? startupScreen = null)
    {
        var entity = id is { } known ? new UserProfile(known) : new UserProfile();
        entity.TenantId = tenantId;
        entity.FullName = fullName;
        entity.BranchId = branchId;
        // Unlike Terminal, nothing here is checked: an empty name, a null branch or an empty
        // permission list are all accepted.
        entity.Permissions = permissions;
        entity.StartupScreen = startupScreen;
        entity.IsActive = true;
        entity.CreatedAt = DateTime.UtcNow;
        entity.CreatedBy = createdBy;
        return entity;
    }

    public void Rename(string fullName)
    {
        FullName = fullName;
        ModifiedAt = DateTime.UtcNow;
    }

    public void UpdatePermissions(List<string> permissions)
    {
        Permissions = permissions;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Update(string fullName, Guid? branchId, List<string> permissions, string? startupScreen)
    {
        FullName = fullName;
        BranchId = branchId;
        Permissions = permissions;
        StartupScreen = startupScreen;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Persists the last department the user navigated, so Shell can auto-enter
    /// the same department on next launch. Null clears the bookmark.
    /// </summary>
    public void SetLastDepartment(Guid? departmentId)
    {
        // This is the only mutator that leaves ModifiedAt alone, so simply moving between
        // departments does not count as an edit to the profile.
        LastDepartmentId = departmentId;
    }

    public void AssignRole(Guid roleId)
    {
        RoleId = roleId;
        ModifiedAt = DateTime.UtcNow;
    }

    public void ClearRole()
    {
        RoleId = null;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        ModifiedAt = DateTime.UtcNow;
    }
}
