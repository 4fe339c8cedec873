using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Documents;
using Alnerio.RuleEngine.Abstractions;

using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Automation.Actions;

/// <summary>What a rule action does, once, whoever asked: print.</summary>
internal static class PrintDocumentAction
{
    /// <summary>
    /// Prints the request's document from inside a rule action — the
    /// operation's own scope, device and notification services — and reports
    /// the outcome.
    ///
    /// <para>
    /// A print the issuing seam defers is reported as <i>Ran</i>; it settles
    /// later, outside this dispatch.
    /// </para>
    /// </summary>
    public static async Task<PrintDocumentOutcome> RunAsync(
        RuleActionContext context, PrintDocumentRequest request, CancellationToken ct)
    {
        // The operation's scoped context. Saves below ride the dispatch's own unit of work.
        var db = context.Services.GetRequiredService<ITenantDbContext>();
        // The ReceiptIssuer seam (§15.1.a): a card/ticket print a rule asks
        // for is the same print, under the same governance, a request or a
        // person's action is.
        var issued = await context.Services.GetRequiredService<Alnerio.Application.Printing.Issuance.ReceiptIssuer>()
            .IssueAsync(RuleIssuance(context, request), ct);
        // A receipt was deferred by the seam: the bell, and the settling,
        // belong to their owners, not to this dispatch.
        if (issued.Status == Alnerio.Application.Printing.Issuance.IssuanceStatus.Deferred)
            return PrintDocumentOutcome.Of(PrintDocumentStatus.Ran);
        PrintDocumentOutcome outcome;
        // Any status other than NotAnIssuance means the seam itself printed, and its outcome is
        // used as is. Only a non-receipt falls through to the executor.
        if (issued.Status != Alnerio.Application.Printing.Issuance.IssuanceStatus.NotAnIssuance)
        {
            // A rule performs the same ticket print a fast-path receipt is
            // (§24.4) — the seam is the one path.
            outcome = issued.Print;
        }
        else
        {
            // Built per call from the dispatch's scoped services, so device and notification work
            // stays in the operation's scope.
            var executor = new PrintDocumentExecutor(
                db,
                context.Services.GetRequiredService<Alnerio.Application.Printing.Interfaces.IPrintNotificationService>(),
                context.Services.GetRequiredService<Alnerio.Application.Devices.Services.IDeviceHostRegistry>(),
                context.Logger);

            // This runs only for non-receipts. Issued receipts already carry their outcome, so
            // they are never printed a second time here.
            outcome = await executor.ExecuteAsync(request, ct);

            // Without this save the queued print command and its notification events would not be
            // written.
            await db.SaveChangesAsync(ct);  // the command, and the notification events, ride the save
        }

        // The owner's bell (§20): when the dispatch must defer, a ran print
        // with problems is written for later; otherwise the bell rings here.
        var deferred = context.Services.GetRequiredService<Alnerio.Application.Common.Deferred.DeferredEvents>();
        // When deferring, the bell must not ring now. It is written down and rung later by the
        // deferred handler.
        if (deferred.MustDefer)
        {
            // Without a problem nothing would ring, so nothing is written.
            if (outcome.Status == PrintDocumentStatus.Ran && outcome.Problems.Count > 0)
            {
                await deferred.WriteAsync(
                    Alnerio.Application.Common.Deferred.PrintBellDeferredHandler.PayloadOf(
                        new Alnerio.Application.Common.Deferred.DeferredScope(
                            context.Event.TenantId, context.Event.BranchId,
                            context.Event.UserId, request.TerminalId),
                        request.TicketId,
                        outcome),
                    ct);
            }
            // Return without ringing. A deferred print with no problems leaves no record at all.
            return outcome;
        }

        // This is reached only when not deferring, so each outcome rings at most once on this
        // path.
        await PrintDocumentBell.RingAsync(
            outcome, context.Event.TenantId, context.Event.BranchId, request.TicketId,
            context.Event.UserId, db,
            context.Services.GetRequiredService<Alnerio.Application.Notifications.IUserNotificationService>(),
            context.Logger, ct);

        return outcome;
    }

    /// <summary>The rule's print as an issuance, for the seam to classify.</summary>
    private static Alnerio.Application.Printing.Issuance.IssuanceRequest RuleIssuance(
        RuleActionContext context, PrintDocumentRequest request)
    {
        // A missing key and a null value both become null, so the triggers never throw on a sparse
        // event.
        var p = context.Event.Properties;
        string? Prop(string key) => p.TryGetValue(key, out var v) ? v?.ToString() : null;
        // Trigger fields are filled only for their own event type. For any other event they stay
        // null even if similar keys exist.
        var eventType = context.Event.EventType;
        return new Alnerio.Application.Printing.Issuance.IssuanceRequest(
            request.TenantId,
            context.Event.BranchId,
            request.TicketId,
            request.UserId,
            request.TerminalId,
            Alnerio.Application.Printing.Issuance.IssuanceIntent.Automatic,
            "Rule")
        {
            DocumentId = request.DocumentId,
            BootstrapKey = request.BootstrapKey,
            EventType = eventType,
            RuleId = context.RuleId,
            // The triggers are supplied only for the event that carries them.
            TriggerState = eventType == "TicketStateChanged" ? Prop("ticket.state") : null,
            TriggerGroupCode = eventType == "TicketStatusChanged" ? Prop("status.groupCode") : null,
            TriggerStatusCode = eventType == "TicketStatusChanged" ? Prop("status.code") : null,
            TriggerStatusSource = eventType == "TicketStatusChanged" ? Prop("status.source") : null,
        };
    }
}
