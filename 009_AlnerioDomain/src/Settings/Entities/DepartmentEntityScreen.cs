using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Settings.Entities;

/// <summary>
/// Links a department to an entity screen whose entities are required before
/// opening a ticket in that department. No rows means no required-entity step.
/// </summary>
public class DepartmentEntityScreen : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid DepartmentId { get; private set; }
    public Guid EntityScreenId { get; private set; }

    private DepartmentEntityScreen() : base() { }
    private DepartmentEntityScreen(Guid id) : base(id) { }

    public static DepartmentEntityScreen Create(
        Guid tenantId,
        Guid departmentId,
        Guid entityScreenId,
        Guid? id = null)
    {
        // When id is null, the base Entity constructor supplies the id. No check ties the
        // department and screen to the same tenant, and duplicate links are not prevented.
        var requirement = id is null ? new DepartmentEntityScreen() : new DepartmentEntityScreen(id.Value);
        requirement.TenantId = tenantId;
        requirement.DepartmentId = departmentId;
        requirement.EntityScreenId = entityScreenId;
        return requirement;
    }
}
