using System.Text.Json;
using Alnerio.Application.Automation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Services;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Gives every tenant its print documents, converts it once from its
/// pre-feature routing shape, and keeps the kitchen send rule seeded.
/// A tenant that signed up before this release has none of them.
///
/// The conversion is change-detected, not forced: the kitchen and send
/// documents are converted only while they are still the seeded shape
/// and were never touched, unless an overwrite is asked for.
/// </summary>
public static class PrintDocumentsBootstrap
{
    /// <summary>
    /// The backfill key stamped on the tenant's <see cref="TenantMetadata"/>
    /// row once its documents have been converted.
    /// </summary>
    public const string BackfillKey = "print-documents-v1";

    /// <summary>
    /// This is the audit action for entries that list the routes merged into one printer per
    /// category and branch.
    /// </summary>
    public const string CollapsedAuditAction = "KitchenRoutesCollapsed";

    public const string CustomerReceiptName = "فاتورة العميل";
    public const string KitchenSlipName = "تذاكر المطبخ";
    public const string SendSlipName = "فاتورة عند الإرسال";
    public const string KitchenSendRuleName = "Print kitchen tickets on send";

    /// <summary>
    /// Makes sure the tenant has its three documents and the kitchen rule
    /// names them.
    /// </summary>
    public static async Task SeedAsync(ITenantDbContext db,
                                        Guid tenantId,
                                        CancellationToken ct)
    {
        // The document ids must exist before the rule is made, because the rule references the
        // kitchen and send documents.
        var (_, kitchen, send) =
            await EnsureDocumentsAsync(db, tenantId, ct);
        await EnsureRuleAsync(db, tenantId,
            kitchen.Id, send.Id, ct);
    }

    /// <summary>
    /// Converts the tenant's routes without overwriting documents the
    /// tenant has already edited.
    /// </summary>
    public static Task ConvertRoutesAsync(ITenantDbContext db,
                                           Guid tenantId,
                                           CancellationToken ct)
        => ConvertRoutesAsync(db, tenantId, overwrite: false, ct);

    /// <summary>
    /// The overwrite escape hatch. With it on, a tenant that edited its
    /// documents is converted again. A tenant that has never been touched
    /// converts either way.
    /// </summary>
    internal static async Task ConvertRoutesAsync(ITenantDbContext db,
                                                   Guid tenantId,
                                                   bool overwrite,
                                                   CancellationToken ct)
    {
        var (_, kitchen, send) =
            await EnsureDocumentsAsync(db, tenantId, ct);

        // The routes are ordered by creation time and then by Id. This gives the grouping and
        // picking a stable order from run to run.
        var routes = await db.PrinterRoutings.AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .OrderBy(r => r.CreatedAt)
            .ThenBy(r => r.Id)
            .ToListAsync(ct);

        // Untouched means no targets and no ModifiedAt. A document that has any target, or was
        // ever modified, is converted only under overwrite.
        if (overwrite || Untouched(kitchen))
        {
            var kitchenRoutes = routes
                .Where(r => r.PrintFormat == PrintFormat.KitchenTicket).ToList();
            var printerIds = kitchenRoutes
                .Select(r => r.PrinterId).Distinct().ToList();
            // This skips the query when there are no kitchen routes. The result is then an empty
            // printer map, so no groups are formed.
            var printers = printerIds.Count == 0
                ? new List<Printer>()
                : await db.Printers.AsNoTracking()
                    .Where(p => printerIds.Contains(p.Id))
                    .ToListAsync(ct);
            var discovered = await PrinterUsability.LoadAsync(db, tenantId, ct);
            var byId = printers.ToDictionary(p => p.Id);

            // Group per (category, branch) and let the routing choice pick
            // one printer of the group. A route whose printer no longer
            // exists is not a candidate at all, and when no printer is
            // picked no target is made for that group.
            var targets = new List<PrintDocumentTarget>();
            var collapsed = new List<object>();
            // A route whose printer row is gone is dropped here, before grouping. This is because
            // byId[r.PrinterId] in the key would throw for a missing printer.
            foreach (var group in kitchenRoutes
                         .Where(r => byId.ContainsKey(r.PrinterId))
                         .GroupBy(r => (r.CategoryId,
                             Branch: byId[r.PrinterId].BranchId)))
            {
                var printerIdsInGroup = group.Select(r => r.PrinterId)
                    .Distinct().ToList();
                var pick = PrinterRoutingChoice.Pick(
                    printerIdsInGroup.Select(id => byId[id])
                        .Select(p => new PrinterRoutingChoice.Candidate(
                            p.Id, p.Name, p.IsActive,
                            PrinterUsability.ReasonFor(p, discovered) is null)));
                // When no candidate is picked, the group gets no target, and the send prints
                // nothing for that category and branch.
                if (pick is null) continue;

                targets.Add(PrintDocumentTarget.Create(tenantId, "Printer",
                    pick.Value.PrinterId, categoryId: group.Key.CategoryId));
                // Only a group that lost printers is logged. A group whose routes all share one
                // printer gives a single id and no entry.
                if (printerIdsInGroup.Count > 1)
                    collapsed.Add(new
                    {
                        categoryId = group.Key.CategoryId,
                        branch = group.Key.Branch,
                        printer = pick.Value.PrinterId,
                        notPrinted = printerIdsInGroup
                            .Where(id => id != pick.Value.PrinterId).ToArray(),
                    });
            }
            // An empty result leaves an untouched document alone, since it already has no targets.
            // Under overwrite, even an empty list is written, so an edited document is cleared.
            if (targets.Count > 0 || overwrite)
                SetTargets(db, kitchen, targets);

            if (collapsed.Count > 0)
                db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty,
                    CollapsedAuditAction,
                    JsonSerializer.Serialize(new
                    {
                        reason = "a send prints a category's kitchen ticket "
                            + "on one printer per branch; the other routes "
                            + "of that category and branch printed nothing",
                        collapsed,
                    }), tenantId: tenantId));
        }

        // The send slip prints on the terminal's own printer for every
        // category whose route SlipRouteRule says turns the slip on,
        // judged against the printers that are actually live.
        if (overwrite || Untouched(send))
        {
            // Only WholeTicket routes can turn on the send slip. NewLines routes feed the kitchen
            // document above.
            var kitchenRoutes = routes
                .Where(r => r.PrintFormat == PrintFormat.Receipt).ToList();
            var live = await SlipRouteRule.LivePrintersAsync(
                db, tenantId, kitchenRoutes, ct);
            // Distinct keeps a single terminal-printer target per category, even when several
            // routes of that category turn the slip on.
            var targets = kitchenRoutes
                .Where(r => SlipRouteRule.TurnsSlipOn(r, live))
                .Select(r => r.CategoryId)
                .Distinct()
                .Select(category => PrintDocumentTarget.Create(tenantId,
                    "TerminalPrinter", categoryId: category))
                .ToList();
            // This uses the same rule as the kitchen document: an empty list is written only when
            // overwrite is on.
            if (targets.Count > 0 || overwrite)
                SetTargets(db, send, targets);
        }

        // Also here, not only in SeedAsync, so a tenant that lost its
        // rule gets it back on conversion.
        await EnsureRuleAsync(db, tenantId,
            kitchen.Id, send.Id, ct);
    }

    /// <summary>
    /// Converts every tenant not yet at the current <see cref="BackfillKey"/>
    /// and marks it. When the save loses a concurrency race nothing is
    /// marked, so the conversion is retried at the next boot.
    /// </summary>
    public static async Task<int> UpgradeAsync(ITenantDbContext db,
        ILogger logger, CancellationToken ct = default)
    {
        // All tenants are loaded and tracked, so MarkBackfillApplied changes are saved in the
        // single SaveChanges below.
        var metas = await db.TenantMetadata.ToListAsync(ct);
        var pending = metas
            .Where(t => !t.HasAppliedBackfill(BackfillKey)).ToList();
        if (pending.Count == 0) return 0;

        foreach (var tenant in pending)
        {
            // Every pending tenant's conversion and its mark go into one unit. They are saved
            // together or not at all.
            await ConvertRoutesAsync(db, tenant.TenantId, ct);
            tenant.MarkBackfillApplied(BackfillKey);
        }
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException e)
        {
            // Another caller converted one of them first and took the
            // TenantMetadata concurrency token; the next boot ensure
            // finds the flag there and does nothing.
            logger.LogWarning(e, nameof(PrintDocumentsBootstrap)
                + ": a concurrent change won the race; "
                + "the conversion retries at the next boot");
            // Zero is returned on a lost race because nothing from this unit was saved, including
            // the marks.
            return 0;
        }
        logger.LogInformation(
            nameof(PrintDocumentsBootstrap)
                + ": print documents made for {Count} tenant(s)",
            pending.Count);
        // The count is of tenants converted and marked in this call, not of documents created.
        return pending.Count;
    }

    public static async Task<(PrintDocument Customer, PrintDocument Kitchen,
        PrintDocument Send)> EnsureDocumentsAsync(ITenantDbContext db,
                                                   Guid tenantId,
                                                   CancellationToken ct)
    {
        // Unsaved entries of this tenant count as existing too, so a
        // second ensure in the same unit resolves against the first
        // rather than inserting its own copy.
        var existing = await db.PrintDocuments.Include(d => d.Targets)
            .Where(d => d.TenantId == tenantId && d.BootstrapKey != null)
            .ToListAsync(ct);
        // Added entries are unioned with the query result because the query only returns saved
        // rows. A second ensure in the same unit would otherwise insert duplicates. The Id check
        // keeps an entity that is both queried and tracked from being listed twice.
        existing.AddRange(db.ChangeTracker.Entries<PrintDocument>()
            .Where(e => e.State == EntityState.Added
                     && e.Entity.TenantId == tenantId
                     && e.Entity.BootstrapKey != null)
            .Select(e => e.Entity)
            .Where(d => existing.All(x => x.Id != d.Id)));

        PrintDocument One(string key, string name, string mode,
                           Func<PrintDocument, IEnumerable<PrintDocumentTarget>>
                               targets)
        {
            var found = existing.FirstOrDefault(d => d.BootstrapKey == key);
            if (found is not null) return found;

            // The key keeps the new document apart from a seeded one that
            // already carries the same name.
            var displayName = existing.Any(d => d.Name == name)
                ? $"{name} ({key})"
                : name;
            // A document found by its key is returned as is. Its name and targets are never reset
            // here.
            var doc = PrintDocument.Create(tenantId, displayName,
                mode, bootstrapKey: key);
            var targetsList = targets(doc).ToList();
            // ReplaceTargets is called only for a non-empty list, so the kitchen and send
            // documents start with no targets. Their empty targets are what Untouched checks for.
            if (targetsList.Count > 0) doc.ReplaceTargets(targetsList);
            db.PrintDocuments.Add(doc);
            // The new document is added to the local list so a later One call in this run sees it.
            // This applies both to key lookup and to the name clash check.
            existing.Add(doc);
            return doc;
        }

        var customer = One("customer-receipt", CustomerReceiptName, "WholeTicket",
            doc => new[]
            {
                // The terminal's own printer, on every branch.
                PrintDocumentTarget.Create(tenantId, "TerminalPrinter"),
            });
        var kitchen = One("kitchen-slip", KitchenSlipName, "NewLines",
            _ => Array.Empty<PrintDocumentTarget>());
        var send = One("send-slip", SendSlipName, "NewLines",
            _ => Array.Empty<PrintDocumentTarget>());

        // Only seeded documents are in the list above, so a document the
        // tenant made itself can already carry the shipped name; a newly
        // added one then takes its key as a suffix.
        foreach (var doc in new[] { customer, kitchen, send }.Where(d =>
                     db.Entry(d).State == EntityState.Added))
        {
            // This check runs against saved rows only, and it covers every document of the tenant,
            // not just seeded ones. So a document the tenant named itself with a shipped name
            // forces the suffix. Example: a tenant document with the kitchen name makes the new
            // one "<name> (kitchen-slip)".
            if (await db.PrintDocuments.AsNoTracking().AnyAsync(d =>
                    d.TenantId == tenantId
                    && d.Name == doc.Name
                    && d.Id != doc.Id, ct))
                doc.Rename($"{doc.Name} ({doc.BootstrapKey})");
        }

        return (customer, kitchen, send);
    }

    /// <summary>
    /// Swaps a document's targets through the context, so the rows the
    /// conversion removes are deleted for good.
    /// </summary>
    public static void SetTargets(ITenantDbContext db, PrintDocument document,
        IReadOnlyList<PrintDocumentTarget> targets)
    {
        var known = document.Targets.Select(t => t.Id).ToHashSet();
        // The removed list is captured before ReplaceTargets changes document.Targets. Taken
        // afterwards, it would compare the new list against itself and find nothing to delete.
        var removed = document.Targets
            .Where(t => targets.All(x => x.Id != t.Id)).ToList();
        foreach (var target in
                 targets.Where(t => !known.Contains(t.Id)).ToList())
            db.PrintDocumentTargets.Add(target);
        // New targets are added to the context before the swap. Removed ones are deleted through
        // the context after it, so their rows are deleted and not just detached from the document.
        document.ReplaceTargets(targets);
        foreach (var target in removed)
            db.PrintDocumentTargets.Remove(target);
    }

    /// <summary>
    /// True when a document is still what EnsureDocumentsAsync seeded and
    /// nobody has touched since.
    /// </summary>
    private static bool Untouched(PrintDocument document)
        => document.Targets.Count == 0 && document.ModifiedAt is null;

    /// <summary>
    /// A match on either the bootstrap key or the default name counts as present. So a tenant's own
    /// rule with that name also stops seeding.
    /// </summary>
    private static async Task EnsureRuleAsync(ITenantDbContext db,
                                               Guid tenantId,
                                               Guid kitchenId,
                                               Guid sendId,
                                               CancellationToken ct)
    {
        // Our row under the default name counts too, saved or still
        // pending, so a repeated call does not add a second one.
        if (await db.RuleDefinitions.AsNoTracking().AnyAsync(
                r => r.TenantId == tenantId
                     && (r.BootstrapKey == "sys:print-kitchen-send"
                         || r.Name == KitchenSendRuleName),
                ct)
            || db.ChangeTracker.Entries<RuleDefinition>().Any(e =>
                e.State == EntityState.Added
                && e.Entity.TenantId == tenantId
                && (e.Entity.BootstrapKey
                        == "sys:print-kitchen-send"
                    || e.Entity.Name == KitchenSendRuleName))) return;
        // The rule is only added to the context here. It is persisted by the caller's SaveChanges.
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateKitchenSendPrintRule(
            tenantId, kitchenId, sendId));
    }
}
