using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing;

/// <summary>
/// Notifies the floor that a print job has died.
/// </summary>
public static class PrintJobDeadAlerts
{
    /// <summary>The push-alert source for printing alerts.</summary>
    public const string Source = "printing";

    /// <summary>The priority a dead-job alert is sent with.</summary>
    public const int SendPriority = 1;

    /// <summary>Operators who may act on a dead job: active users holding the Admin or
    /// Manager role.</summary>
    public static async Task<List<Guid>> ManagersAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // Role names are matched exactly, so "admin" in lower case is not a manager role.
        var managerRoles = await db.Roles.AsNoTracking()
            .Where(r => r.TenantId == tenantId && (r.Name == "Admin" || r.Name == "Manager"))
            .Select(r => r.Id).ToListAsync(ct);
        // With no manager roles nobody is notified, and the user query is skipped.
        if (managerRoles.Count == 0) return [];

        // Users with no role, and inactive users, are never returned.
        return await db.UserProfiles.AsNoTracking()
            .Where(u => u.TenantId == tenantId && u.IsActive
                && u.RoleId != null && managerRoles.Contains(u.RoleId.Value))
            .Select(u => u.Id).ToListAsync(ct);
    }
}
