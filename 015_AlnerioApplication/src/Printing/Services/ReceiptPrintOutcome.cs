namespace Alnerio.Application.Printing.Services;

/// <summary>
/// Why a receipt print did, or did not, reach a printer. The receipt commit treats
/// non-<see cref="Enqueued"/> as a soft outcome: the audit row stays committed and the
/// handler may still name the situation to the caller.
/// </summary>
public enum ReceiptPrintOutcome
{
    /// <summary>
    /// Enqueued is the only success value. The other outcomes still leave the audit row committed.
    /// </summary>
    Enqueued,
    PrintingDisabled,
    NoActivePrinter,
    TicketNotFound,
    NoTemplate,
}
