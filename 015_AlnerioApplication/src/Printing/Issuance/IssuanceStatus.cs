namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// How one issuance request ended. A command returns this and never throws for an ordinary
/// outcome: the flow's caller — a hub invocation, the wake worker, or a handler — must keep
/// its loop running past any one issuance.
/// </summary>
public enum IssuanceStatus
{
    /// <summary>
    /// These are explicit, append-only numbers. Only Issued and AlreadyIssued mean a receipt
    /// exists; callers read everything else as an outcome and carry on with their loop.
    /// </summary>
    Issued = 0,
    AlreadyIssued = 1,
    StaleTrigger = 2,
    Skipped = 3,
    NothingToPrint = 4,
    PrintingDisabled = 5,
    DocumentNotFound = 6,
    TicketNotFound = 7,
    NotAnIssuance = 8,
    Deferred = 9,
    NeedsConfirmation = 10,
    Refused = 11,
    Exhausted = 12,
    Failed = 13,
    VatOnRequiresOriginal = 14,
    VatTaxpayer = 15,
}
