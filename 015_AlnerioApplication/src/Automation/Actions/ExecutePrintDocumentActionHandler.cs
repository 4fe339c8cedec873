using System.Text.Json;
using Alnerio.Application.Printing.Documents;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Actions;

/// <summary>The generalised print step: prints any named print document for the event's
/// ticket. Params `{ "documentId": uuid }` are mandatory; the till and the sent-batch
/// line ids are taken from the event when it carries them.</summary>
public class ExecutePrintDocumentActionHandler : IRuleActionHandler
{
    public string ActionType => "ExecutePrintDocument";
    /// <summary>
    /// Transactional: only what RunAsync raises fails the action. Both early returns above end quietly.
    /// </summary>
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        // A missing or non-Guid ticket id only logs and returns. Unlike a missing document, it
        // records no skip reason.
        if (!context.Event.Properties.TryGetValue("ticket.id", out var t) || t is not Guid ticketId)
        {
            context.Logger.LogWarning("ExecutePrintDocument skipped — event {EventType} carries no ticket.id",
                context.Event.EventType);
            return;
        }

        if (!context.Parameters.TryGetProperty("documentId", out var docEl)
            || docEl.ValueKind != JsonValueKind.String || !Guid.TryParse(docEl.GetString(), out var documentId))
        {
            // A rule that prints without naming a document is a config error — recorded,
            // not silently skipped.
            context.Logger.LogWarning("ExecutePrintDocument skipped — 'documentId' parameter is missing or not an id");
            // The skip code marks this run as skipped for a configuration reason, so it stays
            // visible rather than passing silently.
            context.Skip("RULE_PRINT_DOCUMENT_REQUIRED");
            return;
        }

        // Null when absent or not a Guid; a till rule forwards its terminal.
        var terminalId = context.Event.Properties.TryGetValue("terminal.id", out var d) && d is Guid dev
            ? dev
            : (Guid?)null;

        // This checks only whether the key is present. A present but non-Guid value logs nothing
        // here, yet still leaves terminalId null.
        if (!context.Event.Properties.ContainsKey("terminal.id"))
        {
            // Without a till the printer resolves from the branch default.
            context.Logger.LogInformation(
                "ExecutePrintDocument on {EventType}: the event carries no till, so a till's printer resolves from the branch default",
                context.Event.EventType);
        }

        // The sent-batch diff, forwarded so a till rule prints only the sent lines.
        var sentLineIds = context.Event.Properties.TryGetValue("order.sentLineIds", out var s)
            ? s as IReadOnlyCollection<Guid>
            : null;

        // The document is addressed by documentId with a null role name. sentLineIds is null when
        // the event lacks the key or holds another collection type.
        await PrintDocumentAction.RunAsync(context,
            new PrintDocumentRequest(
                context.Event.TenantId,
                ticketId,
                context.Event.UserId,
                terminalId,
                documentId,
                null,
                false,
                sentLineIds,
                false,
                false,
                null,
                false),
            ct);
    }
}
