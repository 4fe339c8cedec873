using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Rings the bell for a printing outcome that did not print.
/// Stateless: it takes the outcome and returns nothing. It never keeps a reference,
/// whether the caller runs it inline or detaches it.
/// </summary>
/// <remarks>
/// When a receipt printer is configured for the branch but none could be used, the
/// user is told so. When no receipt printer was ever set up, the reason is only logged.
/// </remarks>
public static class PrintDocumentBell
{
    /// <summary>
    /// The one source of printing's workstation notifications. What defines the
    /// group is this constant rather than having "same category + same entity" recomputed
    /// at every call site.
    /// </summary>
    public const string NotificationSource = "printing";

    /// <summary>
    /// Turns a dispatch outcome into warning bells for one user and log entries, using one shared
    /// number for every bell of the ticket.
    /// </summary>
    public static async Task RingAsync(
        PrintDocumentOutcome outcome,
        Guid tenantId,
        Guid branchId,
        Guid ticketId,
        Guid userId,
        ITenantDbContext db,
        IUserNotificationService notifications,
        ILogger logger,
        CancellationToken ct)
    {
        // Only an outcome that ran or failed and carries at least one problem rings. Any other
        // status, or an empty problem list, returns without logging or notifying.
        if (outcome.Status is not (PrintDocumentStatus.Ran or PrintDocumentStatus.Failed) || outcome.Problems.Count == 0) return;

        // Every mode except the exact, case-sensitive "NewLines" counts as a receipt, including a
        // null or differently cased mode.
        bool isReceipt = !string.Equals(outcome.Mode, "NewLines", StringComparison.Ordinal);

        // One problem speaks; the rest are recorded.
        var messages = new List<(string Key, string Fallback)>();
        var notPrinted = outcome.Problems
            .Where(p => p.Kind is PrintDocumentProblemKind.Failed
                             or PrintDocumentProblemKind.DepartmentPrinterUnavailable
                             or PrintDocumentProblemKind.PrinterSwitchedOff)
            .ToList();

        // At most one of these four messages is added. "Partly" wins when something did not print
        // and at least one job still went out. Otherwise the first kind present decides, in the
        // order Failed, DepartmentPrinterUnavailable, PrinterSwitchedOff.
        if (notPrinted.Count > 0 && outcome.Jobs.Count > 0)
            messages.Add(("printDocumentPartlyNotPrinted", "some print targets did not print"));
        else if (outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.Failed))
            messages.Add(("printDocumentNotPrinted", "a print target failed"));
        else if (outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.DepartmentPrinterUnavailable))
            messages.Add(("printDocumentNotPrinted", "the department has no usable printer"));
        else if (outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.PrinterSwitchedOff))
            messages.Add(("printDocumentNotPrinted", "a kitchen printer is switched off"));

        // ONE notification per affected device, not per job: "the same ticket
        // printed to one department seven times" is one bell instead of seven.
        // The group key carries the source and the target printer, so two different
        // destinations do not collapse.
        var moved = outcome.Problems
            .Where(p => p.Kind == PrintDocumentProblemKind.MovedToFallback && p.Printer != null)
            .GroupBy(p => (p.Detail, p.Printer!.Id))
            .Select(g => g.First())
            .ToList();

        // The database is queried only for a receipt that reported NoPrinter, so other outcomes
        // never pay for the printer lookup.
        bool typed = isReceipt
            && outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.NoPrinter);
        // When printers exist but all of them match the sample shape, this check returns false and
        // the reason is only logged.
        if (typed && await HasConfiguredReceiptPrinterAsync(db, tenantId, branchId, ct))
        {
            messages.Add((
                "receiptNotPrintedNoPrinter",
                "no active receipt printer"));
        }
        else if (isReceipt && outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.NoPrinter))
        {
            // No receipt printer was ever set up for this branch: only log it.
            logger.LogDebug(
                "Ticket {TicketId}: no receipt printer was ever set up for branch {BranchId}; nothing printed",
                ticketId, branchId);
        }
        // The template and host-offline messages are added on top of any earlier message, so one
        // outcome can produce several bells.
        if (isReceipt && outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.NoTemplate))
            messages.Add(("receiptNotPrintedNoTemplate", "no receipt template"));

        // The receipt is stored and printed when the host is back.
        if (isReceipt && outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.HostOffline))
            messages.Add(("receiptQueuedHostOffline", "print host not connected, receipt queued"));

        // The ticket read is skipped when there is nothing to send.
        if (messages.Count == 0 && moved.Count == 0) return;

        // The ticket's display number is the user's reference. If the read comes back
        // empty, an empty number is passed on.
        string? displayed = await db.Tickets.AsNoTracking()
            .Where(t => t.Id == ticketId)
            .Select(t => t.DisplayNumber)
            .FirstOrDefaultAsync(ct);
        // A missing ticket or a null display number both become an empty string, so the "number"
        // argument is always present.
        string number = displayed ?? string.Empty;

        foreach (var (key, fallback) in messages)
        {
            logger.LogWarning(
                "Ticket {TicketId}: {Document} not printed now: {Reason}",
                ticketId, outcome.DocumentName, fallback);
            // A fresh argument set is built for each message, so the keys added for one message
            // never leak into the next.
            var args = new Dictionary<string, object> { ["number"] = number };
            bool showsDocument = key == "printDocumentNotPrinted"
                || key == "printDocumentPartlyNotPrinted";
            if (showsDocument) args["document"] = outcome.DocumentName ?? string.Empty;
            if (key == "printDocumentPartlyNotPrinted")
            {
                // The devices the problems actually NAME.
                args["printer"] = PrinterNames.Join(
                    notPrinted.Where(p => p.Printer != null)
                              .Select(p => PrinterNames.Of(p.Printer)));
                // The same outcome is also localized by a client, which gets
                // opaque keys and Ids, so it carries the target Ids too.
                args["targetIds"] = notPrinted
                    .Where(p => p.TargetId.HasValue)
                    .Select(p => p.TargetId.Value.ToString()).Distinct().Take(5)
                    .ToArray();
            }
            var bellBody = LocalizedNotification.Encode(key, args);
            await notifications.SendToUserAsync(
                userId, new UserNotification(bellBody, "warning", NotificationSource), ct);
        }

        // There is one bell per distinct (Detail, fallback printer Id) pair, sent after all the
        // message bells.
        foreach (var p in moved)
        {
            logger.LogWarning(
                "Ticket {TicketId}: printer {From} could not print; its jobs went to {To}",
                ticketId, p.Detail, p.Printer!.Name);

            // The notification carries a key and arguments rather than prose, and shows
            // the name a staff member typed (ShownName) for the target printer.
            var body = LocalizedNotification.Encode("printJobMovedToFallback",
                new Dictionary<string, object>
                {
                    ["number"] = number,
                    ["from"] = p.Detail,
                    ["to"] = p.Printer.ShownName,
                });

            await notifications.SendToUserAsync(
                userId, new UserNotification(body, "warning", NotificationSource), ct);
        }
    }

    private static async Task<bool> HasConfiguredReceiptPrinterAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid branchId,
        CancellationToken ct)
    {
        // Every receipt-type printer of this tenant and branch is loaded. The sample-shape check
        // then runs in memory on those rows, and the type match is the exact string "Receipt".
        var printers = await db.Printers.AsNoTracking()
            .Where(p => p.TenantId == tenantId
                     && p.BranchId == branchId
                     && p.PrinterType == "Receipt")
            .ToListAsync(ct);

        // A sample printer is not something the user configured.
        return printers.Any(p => !SeededSamplePrinters.IsSampleShape(p));
    }
}
