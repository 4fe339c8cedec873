using Alnerio.Domain.Common;

namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// Role entity — string permissions per Architecture.md §9.4.
/// </summary>
public class Role : Entity
{
    public const string AdminRoleName = "Admin";

    public string Name { get; private set; } = string.Empty;
    public Guid TenantId { get; private set; }
    public bool IsSystemRole { get; private set; }
    private readonly List<string> _permissions = [];

    /// <summary>
    /// Only a system role named exactly "Admin" (case-sensitive) is immutable; a custom role with
    /// that name can still be edited.
    /// </summary>
    public bool IsProtected => IsSystemRole && Name == AdminRoleName;
    public IReadOnlyList<string> Permissions => _permissions.AsReadOnly();

    private Role() { } // EF Core

    private Role(Guid id) : base(id) { }

    public static Role Create(Guid tenantId, string name, List<string> permissions, bool isSystemRole = false, Guid? id = null)
    {
        // When no id is supplied, the parameterless constructor leaves Id to the base Entity's
        // default handling.
        var role = id.HasValue ? new Role(id.Value) : new Role();
        role.TenantId = tenantId;
        role.Name = name;
        role.IsSystemRole = isSystemRole;
        // Permissions are copied in without validation or de-duplication.
        role._permissions.AddRange(permissions);

        return role;
    }

    public void Update(string name, List<string> permissions)
    {
        if (IsProtected)
            throw new DomainException("SYSTEM_ROLE_IMMUTABLE", "Cannot modify the Admin role.");

        Name = name;
        _permissions.Clear();
        _permissions.AddRange(permissions);
    }

    public void SetPermissions(IEnumerable<string> permissions)
    {
        if (IsProtected)
            throw new DomainException("SYSTEM_ROLE_IMMUTABLE", "Cannot modify the Admin role.");

        _permissions.Clear();
        _permissions.AddRange(permissions);
    }

    /// <summary>
    /// Additively grants the listed permissions to a SYSTEM role without touching whatever
    /// custom permissions the tenant operator added on top.
    ///
    /// Returns <see langword="true"/> when the role changed. This is how a permission the
    /// product ships LATER reaches tenants that already hold the seeded system roles:
    /// re-running the seed's full <see cref="SetPermissions"/> replacement would wipe
    /// operator-added permissions. The operator keeps the choice to remove it afterwards.
    /// </summary>
    public bool GrantMissingSystemPermissions(IEnumerable<string> permissions)
    {
        // Skips this role's IsProtected guard, so it also grows the Admin role. Duplicates already
        // in the list are left, and duplicates in the input are added once.
        var granted = false;
        foreach (var permission in permissions)
        {
            if (_permissions.Contains(permission))
                continue;
            _permissions.Add(permission);
            granted = true;
        }
        return granted;
    }

    public bool HasPermission(string permission)
    {
        return _permissions.Contains(permission);
    }
}
