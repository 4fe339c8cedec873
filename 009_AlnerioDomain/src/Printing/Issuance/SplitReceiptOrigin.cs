using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Printing.Issuance;

/// <summary>
/// Why an active ticket exists.
///
/// The seller of a new ticket is its source ticket, and that is a
/// fact about the ticket's own columns — no second record is
/// needed to know it.
///
/// What a ticket does not carry is the question "which active
/// tickets of this sale hold lines only a prior issuance's
/// document knew about?". Answering that from milestone columns
/// would have to ask *which* payment milestone made a group
/// effective, and the columns cannot say: what was paid before
/// the split settled the sale is as paid as anything else on
/// it. The origin is therefore written once, here, instead of
/// being re-derived later from whatever the sale looks like by
/// then.
///
/// The key is the key of an issuance the source had at that
/// time. It can name an issuance that has since been *closed*:
/// its registry still holds it, and it is what a changed
/// companion is checked against. It can never name one from
/// another sale and can never be recorded against a child
/// itself.
/// </summary>
public class SplitReceiptOrigin : Entity, ITenantScoped
{
    /// <summary>Tenant owning this relation.</summary>
    public Guid TenantId { get; set; }

    /// <summary>The ticket that came into existence by splitting.</summary>
    public Guid ChildTicketId { get; private set; }

    /// <summary>
    /// Key of the source issuance under which the child may already
    /// appear; <see cref="IssuanceKeys"/> for this key's own relation
    /// to its document mode.
    /// </summary>
    public string DocumentKey { get; private set; } = string.Empty;

    /// <summary>Source issuance the key was taken from at split time.</summary>
    public Guid SourceIssuanceId { get; private set; }

    /// <summary>Recorded at — write order names the order of registries.</summary>
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// This constructor is for materialisation only; Create performs no validation, so an empty key
    /// or an empty Guid is stored as given.
    /// </summary>
    private SplitReceiptOrigin() { }

    /// <summary>
    /// Creates one created-once split-origin row. The child ticket keeps
    /// the document key inherited from its source for the receipt gate that
    /// asks whether later child companions need their own approvers.
    /// </summary>
    /// <param name="tenantId">Tenant owning the child ticket.</param>
    /// <param name="childTicketId">Newly created ticket.</param>
    /// <param name="documentKey">Source issuance key inherited by the child.</param>
    /// <param name="sourceIssuanceId">Source ticket's current issuance identity.</param>
    /// <param name="createdAt">Creation timestamp.</param>
    public static SplitReceiptOrigin Create(
        Guid tenantId,
        Guid childTicketId,
        string documentKey,
        Guid sourceIssuanceId,
        DateTime createdAt)
        => new()
        {
            TenantId = tenantId,
            ChildTicketId = childTicketId,
            DocumentKey = documentKey,
            SourceIssuanceId = sourceIssuanceId,
            CreatedAt = createdAt,
        };
}
