using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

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

    /// <summary>Rings the bell for each dead job: its creator, the users signed in at the till
    /// it came from, and the tenant's managers. A failure to ring is only logged.</summary>
    public static async Task RingAsync(
        ITenantDbContext db, IReadOnlyCollection<Guid> jobIds, TillUsersLookup? tillUsers, ILogger logger, CancellationToken ct)
    {
        if (jobIds.Count == 0) return;

        try
        {
            var jobs = await db.PrintJobs.AsNoTracking()
                .Where(j => jobIds.Contains(j.Id) && j.Status == "Dead")
                .Select(j => new
                {
                    j.Id, j.TenantId, j.CreatedByUserId, j.OriginTerminalId, j.ErrorMessage,
                    PrinterAr = j.Printer.DisplayNameAr, PrinterEn = j.Printer.DisplayNameEn, PrinterName = j.Printer.Name,
                })
                .ToListAsync(ct);

            var managers = new Dictionary<Guid, List<Guid>>();
            foreach (var job in jobs)
            {
                if (!managers.TryGetValue(job.TenantId, out var tenantManagers))
                    managers[job.TenantId] = tenantManagers = await ManagersAsync(db, job.TenantId, ct);

                var recipients = new List<Guid>(tenantManagers);
                if (job.CreatedByUserId != Guid.Empty) recipients.Add(job.CreatedByUserId);
                if (tillUsers is not null && job.OriginTerminalId is { } terminalId)
                    recipients.AddRange(await tillUsers(job.TenantId, terminalId, ct));

                var body = LocalizedNotification.Encode("printJobDead", new Dictionary<string, object?>
                {
                    ["nameAr"] = job.PrinterAr,
                    ["nameEn"] = job.PrinterEn,
                    ["printer"] = Alnerio.Domain.Printing.Entities.Printer.ShownNameOf(job.PrinterAr, job.PrinterEn, job.PrinterName),
                    ["error"] = job.ErrorMessage,
                });

                foreach (var userId in recipients.Distinct())
                    db.Notifications.Add(Notification.Create(job.TenantId, userId, body, "error", Source));
            }

            await db.SaveChangesAsync(ct);
            logger.LogWarning("{Count} dead print job(s) rang the bell", jobs.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not ring the dead-job alert for {Count} print job(s)", jobIds.Count);
        }
    }
}
