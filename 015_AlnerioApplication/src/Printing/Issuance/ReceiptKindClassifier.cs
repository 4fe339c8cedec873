using Alnerio.Domain.Printing.Issuance;

namespace Alnerio.Application.Printing.Issuance;

/// <param name="Intent">What the caller asked for; the structural kinds win regardless of the rest of these facts.</param>
/// <param name="Voided">The bill has been voided.</param>
/// <param name="Settled">Fully paid.</param>
/// <param name="CurrentRevisionIssued">The bill already has an issuance at its current revision: this is a reissue.</param>
/// <param name="AnyIssued">The bill has ever been issued.</param>
/// <param name="ConfirmUnpaidCorrection">The caller's explicit confirmation of a correction on an unpaid bill.</param>
/// <param name="DocumentOncePerSale">The tenant policy bit, carried rather than read, so the rule under test is a pure value.</param>
public sealed record ClassificationFacts(
    IssuanceIntent Intent,
    bool Voided,
    bool Settled,
    bool CurrentRevisionIssued,
    bool AnyIssued,
    bool ConfirmUnpaidCorrection,
    bool DocumentOncePerSale = true);

/// <summary>Either a kind or the code of the refusal; never both.</summary>
public sealed record Classification(string? Kind, string? RefusalCode)
{
    /// <summary>
    /// Kind set, refusal null; Classify builds results only through these two factories.
    /// </summary>
    public static Classification Of(string kind) => new(kind, null);

    public static Classification Refused(string code) => new(null, code);
}

/// <summary>
/// The receipt kind decision table, evaluated top to bottom. This is the single
/// place the receipt's kind gets decided.
/// </summary>
public static class ReceiptKindClassifier
{
    /// <summary>Stable refusal codes for the UI and logs.</summary>
    public const string ConfirmUnpaidCorrection = "RECEIPT_CONFIRM_UNPAID_CORRECTION";
    /// <summary>
    /// Returned when a correction is asked for but the current revision is already issued.
    /// </summary>
    public const string NothingToCorrect = "RECEIPT_NOTHING_TO_CORRECT";
    public const string NothingIssued = "RECEIPT_NOTHING_ISSUED";

    /// <summary>
    /// Rows are tried top to bottom and the first match wins, so moving a row changes outcomes;
    /// return and refund slips come first and ignore every other fact.
    /// </summary>
    public static Classification Classify(ClassificationFacts f) => f switch
    {
        { Intent: IssuanceIntent.ReturnSlip } => Classification.Of("Return"),
        { Intent: IssuanceIntent.RefundSlip } => Classification.Of("Refund"),
        { Voided: true } => Classification.Of("Voided"),
        // policy off: an automatic print at an unchanged revision re-prints as a copy;
        // additions to the bill still mint a correction
        { Intent: IssuanceIntent.Automatic, CurrentRevisionIssued: true, DocumentOncePerSale: false } => Classification.Of("Copy"),
        { Intent: IssuanceIntent.Automatic } => Classification.Of(f.AnyIssued ? "Correction" : "Original"),
        { Intent: IssuanceIntent.Copy, Settled: false, AnyIssued: false } => Classification.Refused(NothingIssued),
        { Intent: IssuanceIntent.Copy } => Classification.Of("Copy"),
        { Intent: IssuanceIntent.Correction, CurrentRevisionIssued: true } => Classification.Refused(NothingToCorrect),
        // from here down: a plain reprint if the current revision already exists
        _ when f.CurrentRevisionIssued => Classification.Of("Copy"),
        { Settled: false, AnyIssued: false } => Classification.Of("PreBill"),
        { Settled: false, ConfirmUnpaidCorrection: false } => Classification.Refused(ConfirmUnpaidCorrection),
        { Settled: false } => Classification.Of("Correction"),
        _ => Classification.Of(f.AnyIssued ? "Correction" : "Original"),
    };
}
