/*
 * Cleans printer routing at startup, then once per tenant rewrites receipt routes that name a
 * printer into sending-till routes. Orphaned routes and document targets are queued for removal
 * first, and their ids are kept so the later per-tenant pass skips rows already marked for
 * deletion. Every delete, add, audit row and backfill mark is queued on the same context and saved
 * by a single SaveChangesAsync at the end, which runs only if something was found or some tenant
 * was pending.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnerio.Application.Printing;

/// <summary>
/// Boot pass that collapses the legacy two-rows-per-category slip routing
/// into one sending-till route per category, and clears orphaned category routes.
///
/// The collapse runs ONCE per tenant - gated by the <c>routing.slip-on-sending-till</c>
/// TenantMetadata backfill key - because it deletes rows. Orphaned routes and
/// print targets are cleared on every run.
/// </summary>
public static class SlipRoutingUpgrader
{
    /// <summary>
    /// Tenants are checked and marked against this exact string, so a different value would make
    /// every tenant pending again and repeat the collapse.
    /// </summary>
    public const string BackfillKey = "routing.slip-on-sending-till";
    public const string AuditAction = "SlipRoutesCollapsed";
    public const string OrphanAuditAction = "OrphanCategoryRoutesRemoved";

    public static async Task<int> UpgradeAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // All tenants are loaded; the pending ones are picked out further down.
        var tenants = await db.TenantMetadata.ToListAsync(ct);

        // Routes whose category is gone are deleted. The audit row names the
        // rows because the delete is otherwise unrecoverable.
        var before = await db.PrinterRoutings
            .Where(r => !db.Categories.Any(c => c.Id == r.CategoryId && c.TenantId == r.TenantId))
            .ToListAsync(ct);

        // Grouping by tenant gives one audit row per tenant, each tagged with that tenant's id.
        foreach (var group in before.GroupBy(r => r.TenantId))
        {
            db.PrinterRoutings.RemoveRange(group);
            db.AuditLog.Add(AuditLogEntry.Create(
                Guid.Empty,
                OrphanAuditAction,
                JsonSerializer.Serialize(new
                {
                    Reason = "the category of these routes no longer exists",
                    Routes = group.Select(r => new { r.PrinterId, r.CategoryId, Format = r.PrintFormat.ToString() }).ToArray()
                }),
                null,
                group.Key));
        }

        // The database still holds these rows until the final save, so the per-tenant query below
        // would return them again without this set.
        var orphanIds = before.Select(r => r.Id).ToHashSet();

        // Targets with a null CategoryId are kept; only those naming a missing category go.
        var orphanTargets = await db.PrintDocumentTargets
            .Where(t => t.CategoryId != null
                && !db.Categories.Any(c => c.Id == t.CategoryId && c.TenantId == t.TenantId))
            .ToListAsync(ct);
        db.PrintDocumentTargets.RemoveRange(orphanTargets);

        var pending = tenants.Where(t => !t.HasAppliedBackfill(BackfillKey)).ToList();
        var converted = 0;

        foreach (var tenant in pending)
        {
            // Only Receipt-format routes are read; the orphan filter runs in memory after loading.
            var all = (await db.PrinterRoutings
                .Where(r => r.TenantId == tenant.TenantId && r.PrintFormat == PrintFormat.Receipt)
                .ToListAsync(ct))
                .Where(r => !orphanIds.Contains(r.Id)).ToList();

            var printerNamed = all.Where(r => r.PrinterId != PrinterRouting.SendingTillPrinterId).ToList();

            // Categories that already have a sending-till route; this set also blocks duplicates
            // below.
            var legacySlip = all.Where(r => r.PrinterId == PrinterRouting.SendingTillPrinterId)
                                .Select(r => r.CategoryId).ToHashSet();

            var live = await SlipRouteRule.LivePrintersAsync(db, tenant.TenantId, printerNamed, ct);

            if (printerNamed.Count > 0)
            {
                db.PrinterRoutings.RemoveRange(printerNamed);

                // Dropped routes are still deleted but get no replacement; this list only feeds
                // the audit row.
                var dropped = printerNamed.Where(r => !SlipRouteRule.TurnsSlipOn(r, live)).ToList();

                // HashSet.Add returns false for a category already present, so each category gains
                // at most one new route. Example: printer routes for A, A and B with B already in
                // legacySlip give Distinct [A, B], then recreate [A].
                var recreate = printerNamed.Where(r => SlipRouteRule.TurnsSlipOn(r, live))
                                   .Select(r => r.CategoryId)
                                   .Distinct()
                                   .Where(legacySlip.Add)
                                   .ToList();

                foreach (var cat in recreate)
                    db.PrinterRoutings.Add(
                        PrinterRouting.CreateSlipOnSendingTill(tenant.TenantId, cat, null));

                db.AuditLog.Add(AuditLogEntry.Create(
                    Guid.Empty,
                    AuditAction,
                    JsonSerializer.Serialize(new
                    {
                        Reason = "the slip on send prints on the sending till; a slip route no longer names a printer",
                        Removed = printerNamed.Select(r => new { r.PrinterId, r.CategoryId }).ToArray(),
                        Dropped = dropped.Select(r => new { r.PrinterId, r.CategoryId }).ToArray(),
                        Added = recreate.ToArray()
                    }),
                    null,
                    tenant.TenantId));

                // Counts removed printer-named rows, not categories; two routes for one category
                // count as 2.
                converted += printerNamed.Count;
            }

            // Tenants with nothing to convert are marked too, so they are not scanned again.
            tenant.MarkBackfillApplied(BackfillKey);
        }

        // Pending tenants alone force a save, because their backfill marks must be stored.
        if (before.Count > 0 || orphanTargets.Count > 0 || pending.Count > 0)
        {
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // A concurrent change won the race; the delete retries next boot.
                logger.LogInformation(ex,
                    "SlipRoutingUpgrader: a concurrent change won the race; the cleanup retries at the next boot");
                // Returns 0 and skips the summary logs even when orphans or conversions were
                // queued.
                return 0;
            }

            if (before.Count > 0)
                logger.LogWarning(
                    "SlipRoutingUpgrader: removed {Count} route(s) to categories that no longer exist",
                    before.Count);

            if (converted > 0)
                logger.LogInformation(
                    "SlipRoutingUpgrader: collapsed {Count} legacy slip route(s) into one sending-till route per category",
                    converted);
        }

        // Orphan removals are logged but not counted in this result.
        return converted;
    }
}
