using Alnerio.Domain.Common;

namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// A physical branch of the tenant. Tables and shifts are scoped to a branch.
/// Kept deliberately small (id/name/isDefault); fuller fields arrive with inventory.
/// </summary>
public class Branch : Entity
{
    public string Name { get; private set; } = string.Empty;
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>
    /// Internal, so branches are created only from inside this assembly. New branches are always
    /// active.
    /// </summary>
    internal Branch(Guid id, string name, bool isDefault) : base(id)
    {
        Name = name;
        IsDefault = isDefault;
        IsActive = true;
    }

    private Branch() { } // EF Core

    /// <summary>
    /// Update can reactivate a branch, while Deactivate only turns it off; IsDefault cannot change
    /// after creation.
    /// </summary>
    public void Update(string name, bool isActive)
    {
        Name = name;
        IsActive = isActive;
    }

    public void Deactivate() => IsActive = false;
}
