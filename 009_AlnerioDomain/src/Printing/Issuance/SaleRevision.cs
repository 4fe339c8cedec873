using System.Linq;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Printing.Issuance;

/// <summary>
/// The sale as it was issued — one row per thing that changed it.
///
/// A revision is *inside the issuance's commit*: a ticket change
/// that cannot be recorded does not happen, so the revision log
/// cannot fall behind the state it describes.
///
/// It either records content two lines never had together
/// (<see cref="SaleRevisionCauses.ExchangeAdded"/> /
/// <see cref="SaleRevisionCauses.ExchangeRemoved"/> — the two lines
/// the mutators create), or marks that a *later* issuance, of a
/// document that differs from the one already out, was closed
/// (<see cref="SaleRevisionCauses.InstructionReclosed"/>). So
///
///   - the close revision holds every issuance of every revision,
///     which lets "the fingerprint differs and no later issuance"
///     be false only in writing;
///   - the change that happened between the two closes is its own
///     row, and `Issuance.SaleRevision` is the revision the
///     document was actually issued against — which is what
///     lets a document be referred to while the sale is still
///     open, without calling a draft "issued".
/// </summary>
public class SaleRevision : Entity, ITenantScoped
{
    /// <summary>
    /// Fingerprints are hex SHA-256. Kept here because this is a
    /// <c>char(64)</c> column, not because some utility happens to emit
    /// 64 characters.
    /// </summary>
    public const int FingerprintLength = 64;

    /// <summary>Tenant owning this record.</summary>
    public Guid TenantId { get; set; }

    /// <summary>The ticket.</summary>
    public Guid TicketId { get; private set; }

    /// <summary>
    /// 1, 2, …; contiguous per ticket — "no gap" is a reviewable property,
    /// so the value of a missing one cannot be left to the reader.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Content fingerprint; 64 hex characters. Stored, not recomputed, because
    /// the issuance being compared against was created from a possibly
    /// different version of the ticket.
    /// </summary>
    public string Fingerprint { get; private set; } = string.Empty;

    /// <summary>
    /// Create-once fingerprint version. Revisions written before the higher
    /// version still compare with version 1, and that is recorded instead of
    /// being recomputed from a ticket that has since changed.
    /// </summary>
    public int FingerprintVersion { get; private set; }

    /// <summary>Cause — what the two-close pattern looks for.</summary>
    public string Cause { get; private set; } = SaleRevisionCauses.Initial;

    /// <summary>When the revision was recorded.</summary>
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// This constructor is for materialisation only; Create is the one path that runs the checks on
    /// revision, fingerprint and cause.
    /// </summary>
    private SaleRevision() { }

    /// <summary>
    /// Creates a revision whose fingerprint was returned by the shared
    /// Dart/.NET fingerprint fixture.
    /// </summary>
    /// <param name="tenantId">Tenant owning the ticket.</param>
    /// <param name="ticketId">Ticket whose content is described.</param>
    /// <param name="revision">Positive per-ticket revision number.</param>
    /// <param name="fingerprint">64-character SHA-256 fingerprint.</param>
    /// <param name="fingerprintVersion">Version of the create-once fingerprint rule.</param>
    /// <param name="cause">One of <see cref="SaleRevisionCauses"/>.</param>
    /// <param name="createdAt">Revision time.</param>
    public static SaleRevision Create(
        Guid tenantId,
        Guid ticketId,
        int revision,
        string fingerprint,
        int fingerprintVersion,
        string cause,
        DateTime createdAt)
    {
        // Revision numbers start at 1, so zero or a negative number is rejected here; whether the
        // numbers stay contiguous per ticket is not checked by this method.
        if (revision < 1)
            throw new ArgumentOutOfRangeException(nameof(revision));
        // Only the length is checked: 64 characters matches the char(64) column. Whether the
        // characters are hex is not checked, and a null fingerprint throws NullReferenceException
        // here rather than ArgumentException.
        if (fingerprint.Length != FingerprintLength)
            throw new ArgumentException("A fingerprint is 64 hex characters.", nameof(fingerprint));
        // The cause must be one of the known SaleRevisionCauses values. The comparison is exact
        // and case-sensitive, so "initial" fails where "Initial" would pass.
        if (!SaleRevisionCauses.All.Contains(cause))
            throw new ArgumentException($"Unknown cause '{cause}'.", nameof(cause));

        // FingerprintVersion is stored as given, with no range check, so a version of zero or a
        // negative version is accepted.
        return new SaleRevision
        {
            TenantId = tenantId,
            TicketId = ticketId,
            Revision = revision,
            Fingerprint = fingerprint,
            FingerprintVersion = fingerprintVersion,
            Cause = cause,
            CreatedAt = createdAt,
        };
    }
}
