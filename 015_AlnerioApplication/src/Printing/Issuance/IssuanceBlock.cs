namespace Alnerio.Application.Printing.Issuance;

/// <summary>§Issuance — the on-device issuance block read from a printed piece. Typed convention fields: Reconstructed (= the R/E n/r block), SplitFromNumber (= p1), ReturnNumber (= r3), ReturnedAt (= e), RefundAmount (= r1), ReferenceNumber (= rn), Reason (= r2).</summary>
public sealed record IssuanceBlock(string Kind, int Revision, DateTime IssuedAt, string TimeZone, string Fingerprint, int FingerprintVersion)
{
    /// <summary>
    /// Set when this piece replaces an earlier issuance; null otherwise.
    /// </summary>
    public DateTime? ReplacesIssuedAt { get; init; }
    /// <summary>
    /// CopyOfIssuedAt and CopyOfKind identify the original piece when this one is a copy.
    /// </summary>
    public DateTime? CopyOfIssuedAt { get; init; }
    public string? CopyOfKind { get; init; }
    public bool Reconstructed { get; init; }
    public string? SplitFromNumber { get; init; }
    public string? ReturnNumber { get; init; }
    /// <summary>
    /// ReturnedAt and RefundAmount stay null unless the piece records a return.
    /// </summary>
    public DateTime? ReturnedAt { get; init; }
    public decimal? RefundAmount { get; init; }
    public string? ReferenceNumber { get; init; }
    public string? Reason { get; init; }
}
