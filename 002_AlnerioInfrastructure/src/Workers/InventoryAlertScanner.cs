using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// Inventory threshold alerts: expiry, reorder and low-stock states are watched here so
/// the manager does not have to poll separate screens.
///
/// Two mechanisms, deliberately different:
///   - Low stock is a <em>level</em>, so the condition stays true while stock remains low.
///     The alert is time-throttled — at most one per tenant every
///     <see cref="LowStockInterval"/>.
///   - Expiry is tracked by how many days a batch has left (14 / 7 / 0), with the alert
///     throttled to one per tenant every <see cref="ExpiryInterval"/>.
/// </summary>
public static class InventoryAlertScanner
{
    public const string LowStockSource = "LowStockAlert";
    public const string ExpirySource = "ExpiryAlert";

    /// <summary>At most one low-stock alert per tenant per window, however often the scan runs.</summary>
    public static readonly TimeSpan LowStockInterval = TimeSpan.FromHours(4);
    public static readonly TimeSpan ExpiryInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Reminder before expiry when the item has no <c>ExpiryReminderDays</c> of its own.
    /// </summary>
    private const int DefaultReminderDays = 30;

    /// <summary>
    /// Alert the managers that some stock has reached its reorder point. Returns whether
    /// a notification was actually created, so the caller/scan result can report it.
    /// </summary>
    public static async Task<bool> RaiseLowStockAsync(
        ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct)
    {
        // With the feature off this returns before any inventory query runs.
        if (!await InventoryEnabledAsync(db, ct)) return false;

        // Read-only count — the happy path. No entities loaded, nothing saved.
        var lowStockCount = await db.BranchStocks.AsNoTracking()
            .Where(bs => !db.Stores.Any(s => s.Id == bs.StoreId && !s.IsActive))
            .CountAsync(
                bs => bs.ReorderPoint > 0 && bs.CurrentStock <= bs.ReorderPoint,
                ct);

        if (lowStockCount == 0) return false;

        // The throttle is checked only after the condition is confirmed, so a tenant with nothing
        // low never queries past notifications.
        if (await RecentlyAlertedAsync(db, LowStockSource, LowStockInterval, ct))
        {
            // Normal — the scan keeps firing while stock stays low. Debug, not
            // Information, or it'd be log noise on every cycle.
            logger.LogDebug("Skipping low-stock alert for tenant {TenantId} — already sent within {Hours} hours",
                tenantId, LowStockInterval.TotalHours);
            return false;
        }

        var recipients = await AdminAndManagerIdsAsync(db, ct);
        // With no recipients nothing is saved, so no throttle window starts and the next scan
        // tries again.
        if (recipients.Count == 0) return false;

        // Message is a localization key + params (LocalizedNotification), not rendered
        // English — the inbox translates it in the reader's own language at render time.
        var message = Application.Notifications.LocalizedNotification.Encode(
            "lowStock",
            new Dictionary<string, object> { ["count"] = lowStockCount });

        foreach (var userId in recipients)
        {
            db.Notifications.Add(Domain.Common.Entities.Notification.Create(
                tenantId, userId, message, "warning", LowStockSource));
        }

        // A single save writes every recipient's row, so the throttle sees either all of them or
        // none.
        await db.SaveChangesAsync(ct);
        logger.LogInformation(
            "Low-stock alert sent for tenant {TenantId}: {Count} low-stock item(s), notified {UserCount} user(s)",
            tenantId, lowStockCount, recipients.Count);
        return true;
    }

    /// <summary>
    /// Alert on batches that are expired, due soon, or inside their reminder window.
    /// Returns whether a notification was actually created.
    /// </summary>
    public static async Task<bool> RaiseExpiryAsync(
        ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct,
        TimeProvider? clock = null)
    {
        if (!await InventoryEnabledAsync(db, ct)) return false;

        // Only batches that still hold stock and have an expiry date are considered. Emptied
        // batches never alert.
        var expiring = await db.BatchStocks.AsNoTracking()
            .Where(b => b.RemainingQuantity > 0 && b.ExpiryDate != null)
            .Select(b => new { b.InventoryItemId, b.ExpiryDate })
            .ToListAsync(ct);

        if (expiring.Count == 0) return false;

        // This deduplicates item ids so the IN list sent to the database stays small when many
        // batches share an item.
        var itemIds = expiring.Select(b => b.InventoryItemId).ToHashSet();
        var reminderDays = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.ExpiryReminderDays })
            .ToDictionaryAsync(i => i.Id, i => i.ExpiryReminderDays, ct);

        // Days remaining are business days, measured in the TENANT's timezone rather
        // than the server's local clock.
        var calendar = await Application.Common.Time.BusinessCalendar.LoadAsync(db, tenantId, clock ?? TimeProvider.System, ct);
        // This is the date in the tenant's time zone. Near midnight it can differ from the UTC
        // date.
        var today = calendar.Today();

        var (expired, critical, warning) = (0, 0, 0);
        foreach (var b in expiring)
        {
            var days = Application.Common.Time.BusinessCalendar.DaysUntil(b.ExpiryDate!.Value, today);
            var item = reminderDays.GetValueOrDefault(b.InventoryItemId);
            // A null ExpiryReminderDays, or an item missing from the lookup, falls back to 30
            // days.
            var reminder = item ?? DefaultReminderDays;

            // Tiers are exclusive and checked in order. At 0 days or less a batch counts as
            // expired, at 1 to 7 days it is critical, and after that it is a warning if it is
            // within 14 days or within the item's reminder. With the default reminder of 30, a
            // batch 20 days out is a warning. An item reminder of 5 still warns at 10 days because
            // of the 14-day floor.
            if (days <= 0) expired++;                               // includes expired-today
            else if (days <= 7) critical++;
            else if (days <= 14 || days <= reminder) warning++;
            // batches past the warning window but outside the reminder are nobody's business here
        }

        if (expired + critical + warning == 0) return false;

        // As with low stock, the throttle is consulted only once at least one batch falls in a
        // tier.
        if (await RecentlyAlertedAsync(db, ExpirySource, ExpiryInterval, ct))
        {
            logger.LogDebug("Skipping expiry alert for tenant {TenantId} — already sent within {Hours} hours",
                tenantId, ExpiryInterval.TotalHours);
            return false;
        }

        var recipients = await AdminAndManagerIdsAsync(db, ct);
        if (recipients.Count == 0) return false;

        // Severity mirrors the worst tier present.
        var notificationType = expired > 0 ? "error" : critical > 0 ? "warning" : "info";

        // Localization key + params, not English prose — rendered per reader at read time.
        var message = Application.Notifications.LocalizedNotification.Encode(
            "expiringBatches",
            new Dictionary<string, object> { ["expired"] = expired, ["critical"] = critical, ["warning"] = warning });

        foreach (var userId in recipients)
        {
            db.Notifications.Add(Domain.Common.Entities.Notification.Create(
                tenantId, userId, message, notificationType, ExpirySource));
        }

        await db.SaveChangesAsync(ct);
        logger.LogInformation(
            "Expiry alert sent for tenant {TenantId}: {Expired} expired, {Critical} critical, {Warning} warning batch(es), notified {UserCount} user(s)",
            tenantId, expired, critical, warning, recipients.Count);
        return true;
    }

    /// <summary>
    /// Checking the feature flag here means no caller can produce alerts for a tenant
    /// that has Inventory switched off.
    /// </summary>
    private static Task<bool> InventoryEnabledAsync(ITenantDbContext db, CancellationToken ct)
        => db.FeatureFlags.AnyAsync(f => f.FeatureName == "Inventory" && f.IsEnabled, ct);

    private static Task<bool> RecentlyAlertedAsync(
        ITenantDbContext db, string source, TimeSpan window, CancellationToken ct)
    {
        // This uses the system UTC clock, not the TimeProvider passed to RaiseExpiryAsync, so an
        // injected clock does not move the throttle window. With the 24-hour window, a run at
        // 10:00 UTC treats anything since 10:00 the day before as recent.
        var cutoff = DateTime.UtcNow.Subtract(window);
        // Any notification with this source counts, whoever received it, so one alert throttles
        // the whole tenant.
        return db.Notifications.AnyAsync(
            n => n.Source == source && n.CreatedAt >= cutoff, ct);
    }

    private static async Task<List<Guid>> AdminAndManagerIdsAsync(ITenantDbContext db, CancellationToken ct)
    {
        var roleIds = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Admin" || r.Name == "Manager")
            .Select(r => r.Id)
            .ToListAsync(ct);

        // With no Admin or Manager roles defined, this returns early and skips the profile query.
        if (roleIds.Count == 0) return [];

        // Profiles without a role, or that are inactive, are never notified.
        return await db.UserProfiles.AsNoTracking()
            .Where(up => up.RoleId != null && roleIds.Contains(up.RoleId.Value) && up.IsActive)
            .Select(up => up.Id)
            .ToListAsync(ct);
    }
}
