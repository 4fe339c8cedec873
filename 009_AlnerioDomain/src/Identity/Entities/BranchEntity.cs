/*
 * Holds one tenant-scoped branch along with its audit fields. Create builds an active branch,
 * stamped with the current UTC time and "system" as its creator. Each later change (rename, shift
 * scope, deactivation) stamps ModifiedAt with UTC now but leaves ModifiedBy untouched. ShiftScope
 * keeps its enum default until SetShiftScope is called.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Shifts;

namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// Branch Entity — tenant-scoped physical location for multi-branch operations.
/// </summary>
public class BranchEntity : Entity, ITenantScoped, IAuditable
{
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>Whether shifts are shared by the branch or kept per device.</summary>
    public ShiftScope ShiftScope { get; private set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string? ModifiedBy { get; set; }

    private BranchEntity() { }

    private BranchEntity(Guid id) : base(id) { }

    public static BranchEntity Create(Guid tenantId, string name, bool isDefault, Guid? id = null)
    {
        // A supplied id is passed to the base constructor, so callers can fix the key. Without
        // one, the parameterless constructor is used.
        var branch = id.HasValue ? new BranchEntity(id.Value) : new BranchEntity();
        branch.TenantId = tenantId;
        branch.Name = name;
        branch.IsDefault = isDefault;
        branch.IsActive = true;
        branch.CreatedAt = DateTime.UtcNow;
        branch.CreatedBy = "system";
        return branch;
    }

    public void Update(string name)
    {
        Name = name;
        ModifiedAt = DateTime.UtcNow;
    }

    public void SetShiftScope(ShiftScope scope)
    {
        ShiftScope = scope;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivating only clears IsActive; IsDefault keeps its current value.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        ModifiedAt = DateTime.UtcNow;
    }
}
