namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// The remember-print preview's warnings, stable codes like <see cref="PrintPlanSkipReason"/> so
/// clients show their own text and a dev-console ordering test can name each one.
/// </summary>
public static class PrintDocumentPreviewWarnings
{
    /// <summary>
    /// These are stable codes, so clients supply their own wording. The ordering test names each
    /// one, so the values must not change.
    /// </summary>
    public const string PrintingDisabled = "PRINTING_DISABLED";
    public const string DocumentInactive = "DOCUMENT_INACTIVE";
    public const string NoTerminal = "NO_TERMINAL";
    public const string AllLinesSent = "ALL_LINES_SENT";
    public const string FanOut = "FAN_OUT";

    /// <summary>
    /// The ticket is closed or voided: reprinting it costs the staff nothing, and a reprint adds no
    /// revision, so the preview flags the action instead of counting a revision the real print will
    /// not mint.
    /// </summary>
    public const string TicketClosedOrVoided = "TICKET_CLOSED_OR_VOIDED";

    /// <summary>
    /// Threshold for the FanOut warning; the name reads as a strict bound, so four targets do not
    /// exceed it and five do.
    /// </summary>
    public const int FanOutAbove = 4;
}
