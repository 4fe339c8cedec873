namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Stable reason codes for a printer skipped as a fan-out target. The send flow and the
/// dev-console print screen both read these same values, so any caller keeps refusing the
/// same printers for the same reasons rather than re-deriving the decision from public services.
/// </summary>
public enum PrintPlanSkipReason
{
    /// <summary>
    /// The send flow and the dev console read these same names. Both reasons and names must stay as
    /// they are.
    /// </summary>
    TicketFiltered,
    NoMatchingLines,
    PrinterMissing,
    PrinterInactive,
    PrinterOtherBranch,
    PrinterIsLabel,
    /// <summary>
    /// NoPrinter is also the value a held SlipPrinterUnusable becomes once its hold expires
    /// unreleased.
    /// </summary>
    NoPrinter,
    DepartmentPrinterUnavailable,
    NoTemplate,

    /// <summary>
    /// A slip waiting on its server: its printer's unusable reason, carried on the held visit and
    /// promoted to <see cref="NoPrinter"/> when the hold expires unreleased. An extension of the
    /// slip-route contract; later values are append-only.
    /// </summary>
    SlipPrinterUnusable,

    /// <summary>
    /// A visit whose printing threw. The fan-out seam keeps partial failure non-fatal at the
    /// visit boundary: the remaining visits still run and the failure is named here.
    /// </summary>
    Failed,
}
