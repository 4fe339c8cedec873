using Alnerio.Domain.Printing.Issuance;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// The dedup rule stated as values: only sale receipts, and only while the once-per-sale policy
/// is on, get a key for the (<c>document_key</c>, <c>revision</c>) pair.
/// </summary>
public static class DedupPolicy
{
    /// <summary>
    /// With the policy off no kind gets a key, so a repeated sale print is never collapsed.
    /// </summary>
    public static bool DedupEligible(string? kind, bool documentOncePerSale) =>
        documentOncePerSale && ReceiptIssuanceKinds.IsSaleReceipt(kind);

    /// <summary>
    /// The key joins document key and revision, e.g. document "A17" at revision 3 gives "A17:3"; a
    /// new revision gives a new key.
    /// </summary>
    public static string? DedupKeyOf(string? kind, bool documentOncePerSale, string documentKey, int revision) =>
        DedupEligible(kind, documentOncePerSale) ? $"{documentKey}:{revision}" : null;
}
