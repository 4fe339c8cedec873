using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Printing.Issuance;

/// <summary>
/// Who and what an issuance records — all of it already known before
/// <see cref="ReceiptIssuance.Create"/> is called.
/// </summary>
public sealed record ReceiptIssuanceFacts(
    Guid TenantId,
    Guid BranchId,
    Guid TicketId,
    Guid SaleRevisionId,
    int Revision,
    Guid? DocumentId,
    string DocumentKey,
    string Kind,
    string Origin,
    string? DedupKey,
    Guid UserId,
    Guid? TerminalId,
    DateTime CreatedAt)
{
    // Optional links and outcome fields, set with an initializer.
    public Guid? PreviousIssuanceId { get; init; }
    /// <summary>
    /// SourceIssuanceId is shared by several kinds; the correction-specific link is
    /// PreviousIssuanceId above.
    /// </summary>
    public Guid? SourceIssuanceId { get; init; }
    public Guid? SplitFromIssuanceId { get; init; }
    public Guid? ReturnId { get; init; }
    public Guid? PaymentId { get; init; }
    public string? CopyScope { get; init; }
    public string? CopyContent { get; init; }
    public byte[]? Snapshot { get; init; }
    /// <summary>
    /// Defaults to "none" when the caller sets no snapshot, matching the entity's own default so an
    /// issuance without a snapshot still carries an encoding value.
    /// </summary>
    public string SnapshotEncoding { get; init; } = "none";
    /// <summary>
    /// Not derived from Snapshot; the caller supplies both and nothing here checks that they agree.
    /// </summary>
    public int SnapshotBytes { get; init; }
    public bool Reconstructed { get; init; }
    public Guid? TemplateId { get; init; }
    public Guid? RuleId { get; init; }
    public string? EventType { get; init; }
    public bool OpensDrawer { get; init; }
    /// <summary>
    /// Defaults to Pending; Create rejects any value not listed in ReceiptDeliveryStates.All, so a
    /// typo here fails at creation.
    /// </summary>
    public string DeliveryState { get; init; } = ReceiptDeliveryStates.Pending;
    public int JobCount { get; init; }
}
