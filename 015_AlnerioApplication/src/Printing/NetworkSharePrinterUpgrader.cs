/*
 * Loads active printers whose print mode is not Local, keeps those whose connection target is a
 * network path, and writes a single warning log that lists every one of them. It then groups them
 * by tenant, and for each tenant whose metadata lacks the backfill key it adds one notification
 * per printer per manager and marks the key. Changes are saved once, and only if some tenant was
 * marked. The return value is the number of printers found, whether or not anyone was notified.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing;

/// <summary>
/// Finds active printers saved as a network share, which this version refuses, logs them,
/// and notifies each tenant's managers once per tenant (see <see cref="PrinterHostUpgrader"/>).
/// </summary>
public static class NetworkSharePrinterUpgrader
{
    public const string BackfillKey = "printers.unc-warned";

    public static async Task<int> UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // The network-path test runs in memory after ToListAsync, so only the IsActive and
        // PrintMode filter is part of the database query.
        var onShare = (await db.Printers.AsNoTracking()
            .Where(p => p.IsActive && p.PrintMode != PrintMode.Local)
            .ToListAsync(ct))
            .Where(p => PrintQueueNames.IsNetworkPath(p.ConnectionTarget))
            .ToList();

        if (onShare.Count == 0) return 0;

        logger.LogWarning(
            "{Count} printer(s) print to a network share, which this version refuses (D205), so they do not print: {Printers}. Install each printer on the PC it is attached to and point the printer at that queue.",
            onShare.Count, string.Join("; ", onShare.Select(p => $"'{p.Name}' → {p.ConnectionTarget}")));

        var tenants = await db.TenantMetadata.ToListAsync(ct);
        var changed = false;

        foreach (var tenantPrinters in onShare.GroupBy(p => p.TenantId))
        {
            var tenant = tenants.FirstOrDefault(t => t.TenantId == tenantPrinters.Key);
            // A tenant with no metadata row is skipped and never marked, so its printers are
            // checked again on the next run. A tenant already marked gets no further
            // notifications, even for printers moved onto a share later.
            if (tenant is null || tenant.HasAppliedBackfill(BackfillKey)) continue;

            var managerIds = await PrintJobDeadAlerts.ManagersAsync(db, tenantPrinters.Key, ct);

            foreach (var printer in tenantPrinters)
            {
                var message = LocalizedNotification.Encode(
                    "printerOnNetworkShare",
                    new Dictionary<string, object> { ["nameAr"] = printer.DisplayNameAr, ["nameEn"] = printer.DisplayNameEn });

                foreach (var userId in managerIds)
                    db.Notifications.Add(Alnerio.Domain.Common.Entities.Notification.Create(
                        tenantPrinters.Key, userId, message, "warning", "printing"));
            }

            tenant.MarkBackfillApplied(BackfillKey);
            changed = true;
        }

        if (changed) await db.SaveChangesAsync(ct);

        return onShare.Count;
    }
}
