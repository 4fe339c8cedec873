namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Marker text the supplier-return workflow writes into durable documents, shared with read
/// surfaces that must recognise those markers.
/// </summary>
public static class SupplierReturnTexts
{
    /// <summary>
    /// The press-time scope marker put on the credit/debit note for the procurement return. Its
    /// presence on a note line is what lets the on-account account statement — and its public
    /// export twin — set that line's stock-move cost beside the debit it already carries; no other
    /// side, supplier or postings changed under it.
    /// </summary>
    public const string CreditNoteDifferenceNote = "فرق إشعار الخصم";
}
