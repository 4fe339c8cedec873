/*
 * Pairs an automation rule id with a department id for one tenant, stamped with the UTC time
 * Create ran.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

public class RuleDepartment : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid RuleId { get; private set; }
    public Guid DepartmentId { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private RuleDepartment() { }
    private RuleDepartment(Guid id) : base(id) { }

    public static RuleDepartment Create(Guid tenantId, Guid ruleId, Guid departmentId, Guid? id = null)
    {
        // A supplied id goes to the id-taking Entity constructor; otherwise the parameterless one
        // runs.
        var rd = id.HasValue ? new RuleDepartment(id.Value) : new RuleDepartment();
        rd.TenantId = tenantId;
        rd.RuleId = ruleId;
        rd.DepartmentId = departmentId;
        rd.CreatedAt = DateTime.UtcNow;
        return rd;
    }
}
