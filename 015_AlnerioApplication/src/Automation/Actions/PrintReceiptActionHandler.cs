/*
 * Prints the customer receipt for the event's ticket by handing PrintDocumentAction.RunAsync a
 * request with no document id and the "customer-receipt" role, forwarding the till when the event
 * carries one.
 */
using Alnerio.Application.Printing.Documents;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Actions;

/// <summary>"Print": the customer receipt — a thin alias over the print-document
/// path, pinned to the `customer-receipt` document role.</summary>
public class PrintReceiptActionHandler : IRuleActionHandler
{
    public string ActionType => "Print";
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.FireAndForget;
    public RuleActionReplay Replay => RuleActionReplay.NeedsReview;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        // No guard here: if ticket.id holds anything other than a Guid, this cast throws.
        var ticketId = (Guid)context.Event.Properties["ticket.id"];
        // A missing or non-Guid terminal.id gives null rather than failing.
        var terminalId = context.Event.Properties.TryGetValue("terminal.id", out var d)
                          && d is Guid dev ? dev : (Guid?)null;

        // The document id slot is null and the role string fills the next one; the sent-line ids
        // are also null.
        await PrintDocumentAction.RunAsync(context,
            new PrintDocumentRequest(context.Event.TenantId, ticketId, context.Event.UserId,
                terminalId, null, "customer-receipt", false, null, false, false, null, false),
            ct);
    }
}
