using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Rewrites <see cref="PrinterRouting"/> to match a tenant's NewLines rules.
/// PrinterRouting is a read model; a rule stream is the writable edge.
/// </summary>
public static class PrinterRoutingProjection
{
    /// <summary>
    /// Keeps the tenant's rows that the active NewLines documents describe, removes every
    /// other row and adds the missing ones. A full rebuild is how a removed rule stops
    /// keeping its old printer.
    /// </summary>
    public static async Task RewriteAsync(
        ITenantDbContext db, Guid tenantId,
        PrintDocument? kitchenSlip, PrintDocument? sendSlip, CancellationToken ct)
    {
        // Kitchen slip comes before send slip and each keeps its sort order, so "first rule wins"
        // follows that order.
        var targets = new[] { kitchenSlip, sendSlip }
            .Where(d => d is { IsActive: true, Mode: "NewLines" })
            .SelectMany(d => d!.Targets.OrderBy(t => t.SortOrder))
            .Where(PrintTargetKinds.IsRouteShaped)
            .ToList();

        var templateTypes = await TemplateTypesAsync(db, tenantId, targets, ct);

        // Route-shaped targets sent to a printer are expected to carry a printer id; the
        // null-forgiving read throws otherwise.
        var printerIds = targets.Where(t => t.Destination == "Printer")
            .Select(t => t.PrinterId!.Value).Distinct().ToList();
        // A printer missing from this lookup has no branch, so its rules add no kitchen row and
        // its old rows are removed.
        var printerBranch = printerIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.Printers.AsNoTracking()
                .Where(p => printerIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.BranchId, ct);

        // First rule wins. A category has one cook printer per branch, so the row takes
        // the first rule and leaves the rest unstored.
        var kitchen = new HashSet<(Guid PrinterId, Guid CategoryId)>();
        var kitchenCategories = new HashSet<(Guid BranchId, Guid CategoryId)>();
        var slips = new HashSet<Guid>();

        foreach (var target in targets)
        {
            var kind = PrintTargetKinds.KindOf(
                target, target.TemplateId is { } id ? templateTypes.GetValueOrDefault(id) : null);
            var category = target.CategoryId!.Value;

            // The branch-category pair is claimed only when every other test passes, so a rejected
            // rule never blocks a later one.
            if (kind == NewLinesKind.Kitchen && target.Destination == "Printer" &&
                target.PrinterId is { } printerId && printerBranch.TryGetValue(printerId, out var branchId) &&
                kitchenCategories.Add((branchId, category)))
            {
                kitchen.Add((printerId, category));
                continue;
            }

            // Slip rows are keyed by category alone because they always print on the sending till.
            if (kind == NewLinesKind.Slip && target.Destination == "TerminalPrinter")
            {
                slips.Add(category);
            }
        }

        // Each stored row consumes its match from the wanted sets, so what remains afterwards is
        // exactly the rows to add; duplicate stored rows find no second match and are removed.
        foreach (var row in await db.PrinterRoutings.Where(r => r.TenantId == tenantId).ToListAsync(ct))
        {
            // A non-kitchen row survives only when it sits on the sending-till marker printer and
            // a slip rule names its category.
            var withRule = row.PrintFormat == PrintFormat.KitchenTicket
                ? kitchen.Remove((row.PrinterId, row.CategoryId))
                : row.PrinterId == PrinterRouting.SendingTillPrinterId && slips.Remove(row.CategoryId);

            if (!withRule)
            {
                db.PrinterRoutings.Remove(row);
            }
        }

        // Nothing is saved here; the caller commits these adds and removals together.
        foreach (var (printerId, categoryId) in kitchen)
        {
            db.PrinterRoutings.Add(PrinterRouting.Create(tenantId, printerId, categoryId, PrintFormat.KitchenTicket));
        }

        foreach (var categoryId in slips)
        {
            db.PrinterRoutings.Add(PrinterRouting.CreateSlipOnSendingTill(tenantId, categoryId));
        }
    }

    // One query regardless of how many rules, and zero when none of them names a template.
    internal static async Task<Dictionary<Guid, string>> TemplateTypesAsync(
        ITenantDbContext db, Guid tenantId, IEnumerable<PrintDocumentTarget> targets, CancellationToken ct)
    {
        // Inactive templates are not returned, so their targets classify by destination only.
        var ids = targets.Where(t => t.TemplateId is not null)
            .Select(t => t.TemplateId!.Value).Distinct().ToList();

        return ids.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.PrintTemplates.AsNoTracking()
                .Where(t => ids.Contains(t.Id) && t.IsActive)
                .ToDictionaryAsync(t => t.Id, t => t.TemplateType, ct);
    }
}
