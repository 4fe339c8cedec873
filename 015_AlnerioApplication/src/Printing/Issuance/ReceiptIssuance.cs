using Alnerio.Application.Printing.Documents;
using Alnerio.Domain.Printing.Issuance;

namespace Alnerio.Application.Printing.Issuance;

// References carry identity and must not depend on Printing.Core.
#pragma warning disable ALNERIO_PRINT001

/// <summary>
/// Everything that names an issuance, in one record — Intent and Origin
/// are the issuance's defining facts, never defaulted: a dispatcher that
/// cannot say what it is issuing and why does not get to issue.
/// Nullability carries the shape — Rule hands its provenance, the others
/// none.
/// </summary>
public sealed record IssuanceRequest(
    Guid TenantId, Guid BranchId, Guid TicketId, Guid UserId, Guid? TerminalId,
    IssuanceIntent Intent, string Origin)
{
    /// <summary>
    /// Null when the caller names no specific document to issue.
    /// </summary>
    public Guid? DocumentId { get; init; }
    // The bootstrap identity the caller names; only the first issuance to
    // commit links it. Null when the caller names none.
    public string? BootstrapKey { get; init; }
    /// <summary>
    /// The trigger fields below describe Rule provenance; the summary reserves them for the Rule
    /// intent and leaves them null on the others.
    /// </summary>
    public string? EventType { get; init; }
    /// <summary>
    /// The rule whose firing produced this request, kept with the trigger state, group code and
    /// status that fired it.
    /// </summary>
    public Guid? RuleId { get; init; }
    public string? TriggerState { get; init; }
    public string? TriggerGroupCode { get; init; }
    public string? TriggerStatusCode { get; init; }
    public string? TriggerStatusSource { get; init; }
    // CopyOfPrevious — an existing issuance of the same ticket, copied.
    // Null means the rules.
    public Guid? SourceIssuanceId { get; init; }
    // CopyOfPrevious's two axes, copied onto the new issuance; a request
    // that says neither means this till, as printed.
    public string CopyScope { get; init; } = "ThisTill";
    /// <summary>
    /// A request that leaves CopyScope and CopyContent unset copies this till's issuance as it was
    /// printed.
    /// </summary>
    public string CopyContent { get; init; } = "AsPrinted";
    // Unpaid correction certifies its own worklist: the loop's terminal
    // state covers exactly the rendered lines, exact by construction.
    public bool ConfirmUnpaidCorrection { get; init; }
    // Foreground Sell only: a planned job count above the walk-away
    // threshold needs the operator's confirmation.
    public int? ConfirmAboveJobs { get; init; }
    // SupplementalReceipt grounds: exactly one, the seam excludes both.
    public Guid? ReturnId { get; init; }
    /// <summary>
    /// Set exactly one of ReturnId or PaymentId, never both, for a SupplementalReceipt.
    /// </summary>
    public Guid? PaymentId { get; init; }
}

/// <summary>
/// One issuance's result. Refusals are outcome statuses, not exceptions —
/// a race another issuance won is an expected event that is information
/// rather than failure.
/// </summary>
public sealed record IssuanceOutcome(IssuanceStatus Status)
{
    /// <summary>
    /// The issuance record itself; callers must not assume it is set on every status.
    /// </summary>
    public Domain.Printing.Issuance.ReceiptIssuance? Issuance { get; init; }

    // What the print step delivered. Ran is the default that only exists
    // where no print step applied.
    public PrintDocumentOutcome Print { get; init; } = PrintDocumentOutcome.Of(PrintDocumentStatus.Ran);
    // Refused carries its own reason — NEVER a default: an error saying
    // "receipt copy unresolved" from the Rule path reads as a lost race
    // and sends the operator chasing a winner that does not exist.
    public string? RefusalCode { get; init; }
    /// <summary>
    /// Extra context for RefusalCode, with no fixed shape, so readers must type-check it before
    /// use.
    /// </summary>
    public object? RefusalDetails { get; init; }

    // Sell only: the planned job count, so the foreground can confirm a
    // large issuance before the rule path may issue without asking.
    public int PlannedJobs { get; init; }

    // Refusals that name the issuance already standing — another page's
    // Rule race for this ticket, VAT On after the Original: success from
    // the operator's point of view, carried so the foreground opens the
    // document instead of declaring a failure.
    public Guid? ExistingIssuanceId { get; init; }
}
