using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Printing.Issuance;

/// <summary>
/// One receipt document — an original, a correction, a standalone copy, a pre-bill,
/// a void receipt, a return, a refund, or a reprint — recorded once and kept
/// (spec §2, §4.3).
///
/// <para>
/// Every issuance says what it was created for. A nullable source link is still a
/// choice: "there is no return" and "we did not look for a return" are different
/// statements. Optional participants are null, not a mutable-time guess.
/// </para>
///
/// <para>
/// A copy, a pre-bill, and the rest have no unique "document" to be unique in —
/// each is a new document — so they carry no dedup key. Only an original and a
/// correction carry one; <see cref="Create"/> enforces that.
/// </para>
///
/// <para>
/// Raw sale facts are explicit nullable links. ReturnId, PaymentId, SourceIssuanceId,
/// and TemplateId are nullable by design, so the service supplies only the links it
/// actually knows instead of relying on positional zeroes.
/// </para>
/// </summary>
public class ReceiptIssuance : Entity, ITenantScoped
{
    /// <summary>
    /// Neither length limit is enforced in Create; a longer DocumentKey or DedupKey passes through
    /// unchanged.
    /// </summary>
    public const int DocumentKeyMaxLength = 64;
    public const int DedupKeyMaxLength = 80;
    /// <summary>Receipt snapshot schema epoch.</summary>
    public const int CurrentSnapshotVersion = 1;

    /// <summary>
    /// The only property with a public setter, so tenant scoping can assign it after creation;
    /// every other property is set only through Create.
    /// </summary>
    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public Guid TicketId { get; private set; }
    public Guid SaleRevisionId { get; private set; }
    public int Revision { get; private set; }
    /// <summary>
    /// The lane-generated fiscal identifier. Assigned when the identifier is acquired,
    /// never sequentially by the coordinator. Null until then, and for a receipt
    /// that types none.
    /// </summary>
    public Guid? DocumentId { get; private set; }
    public string DocumentKey { get; private set; } = string.Empty;
    public string Kind { get; private set; } = ReceiptIssuanceKinds.Original;
    public string Origin { get; private set; } = ReceiptIssuanceOrigins.Rule;
    /// <summary>
    /// Null for every kind but an original and a correction, which have a unique
    /// document to be unique in.
    /// </summary>
    public string? DedupKey { get; private set; }

    // Optional participants. Each names exactly what its kind means and nothing else.
    /// <summary>
    /// A correction's own link to the issuance it supersedes, which no other column
    /// records. `SourceIssuanceId` is shared: a "copy after void" and a return receipt
    /// point at the receipt they were cut from too, so overloading `Kind` to mean
    /// "superseded" would break both of them.
    /// </summary>
    public Guid? PreviousIssuanceId { get; private set; }
    public Guid? SourceIssuanceId { get; private set; }
    public Guid? SplitFromIssuanceId { get; private set; }
    public Guid? ReturnId { get; private set; }
    public Guid? PaymentId { get; private set; }
    /// <summary>For a Copy only: which part of the ticket it covers (§12, §10.5).</summary>
    public string? CopyScope { get; private set; }
    /// <summary>
    /// The copy's own content id (§12). Differs from the original's when a tax map
    /// fans one ticket into several copies with different content at the same moment.
    /// </summary>
    public string? CopyContent { get; private set; }

    // The snapshot fields. Reconstructed marks a snapshot rebuilt from live data
    // after a gap rather than captured when the document was typed (§16).
    public byte[]? Snapshot { get; private set; }
    public string SnapshotEncoding { get; private set; } = "none";
    public int SnapshotVersion { get; private set; } = CurrentSnapshotVersion;
    public int SnapshotBytes { get; private set; }
    public bool Reconstructed { get; private set; }

    // What produced it, in ids rather than just the (kind, origin, event) string.
    // All optional: a manual receipt names none of the rule side.
    public Guid? TemplateId { get; private set; }
    public Guid? RuleId { get; private set; }
    public string? EventType { get; private set; }
    public Guid? TerminalId { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>
    /// §10.3: whether this receipt is allowed to kick the cash drawer, already netted
    /// against the terminal's and the branch's policy.
    /// </summary>
    public bool OpensDrawer { get; private set; }

    public string DeliveryState { get; private set; } = ReceiptDeliveryStates.Pending;
    /// <summary>
    /// Starts at 1 rather than 0, and Create does not change it.
    /// </summary>
    public int DispatchGeneration { get; private set; } = 1;

    /// Optimistic version for terminal finalize/resolve.
    public int StateVersion { get; private set; }
    /// When delivery state left Pending (null = still Pending).
    public DateTime? DeliveryFinalizedAt { get; private set; }
    /// Job outcome tallies at finalize.
    public int? FinalJobsCompleted { get; private set; }
    public int? FinalJobsFailed { get; private set; }
    public int? FinalJobsSuperseded { get; private set; }
    /// When the delivery state was last updated.
    public DateTime? DeliveryUpdatedAt { get; private set; }
    /// User who finalized or resolved delivery.
    public Guid? ResolvedByUserId { get; private set; }

    /// <summary>How many jobs were recorded for this issuance.</summary>
    public int JobCount { get; private set; }
    public DateTime CreatedAt { get; private set; }

    public bool DuplicatePossible { get; private set; }

    /// <summary>Content-derived recovery identity.</summary>
    public string? LastRecoveryKey { get; private set; }

    // EF materialization only.
    private ReceiptIssuance()
    { }

    public static ReceiptIssuance Create(ReceiptIssuanceFacts f)
    {
        // The kind, origin and state are checked against their fixed lists before anything is
        // built, so an entity is never returned with a value outside them. Comparison is ordinal
        // and case-sensitive: "original" is rejected.
        if (!ReceiptIssuanceKinds.All.Contains(f.Kind))
            throw new ArgumentException("Unknown kind '" + f.Kind + "'.");
        if (!ReceiptIssuanceOrigins.All.Contains(f.Origin))
            throw new ArgumentException("Unknown origin '" + f.Origin + "'.");
        if (!ReceiptDeliveryStates.All.Contains(f.DeliveryState))
            throw new ArgumentException("Unknown state '" + f.DeliveryState + "'.");

        // The check runs after the kind is known to be valid, so a dedup key on a Copy, PreBill,
        // Voided, Return or Refund fails here rather than reaching storage. A null key is accepted
        // for every kind, including an original or correction.
        if (f.DedupKey is not null && !ReceiptIssuanceKinds.IsSaleReceipt(f.Kind))
            throw new InvalidOperationException(
                "Only an Original or a Correction takes a dedup key (spec §7.5).");

        // SnapshotVersion, DispatchGeneration and StateVersion are not taken from the facts; they
        // keep their initializer values of 1, 1 and 0. The final-tally, finalized-at and
        // resolved-by fields stay null.
        return new ReceiptIssuance
        {
            TenantId = f.TenantId,
            BranchId = f.BranchId,
            TicketId = f.TicketId,
            SaleRevisionId = f.SaleRevisionId,
            Revision = f.Revision,
            DocumentId = f.DocumentId,
            DocumentKey = f.DocumentKey,
            Kind = f.Kind,
            Origin = f.Origin,
            DedupKey = f.DedupKey,
            PreviousIssuanceId = f.PreviousIssuanceId,
            SourceIssuanceId = f.SourceIssuanceId,
            SplitFromIssuanceId = f.SplitFromIssuanceId,
            ReturnId = f.ReturnId,
            PaymentId = f.PaymentId,
            CopyScope = f.CopyScope,
            CopyContent = f.CopyContent,
            Snapshot = f.Snapshot,
            SnapshotEncoding = f.SnapshotEncoding,
            SnapshotBytes = f.SnapshotBytes,
            Reconstructed = f.Reconstructed,
            TemplateId = f.TemplateId,
            RuleId = f.RuleId,
            EventType = f.EventType,
            TerminalId = f.TerminalId,
            UserId = f.UserId,
            OpensDrawer = f.OpensDrawer,
            DeliveryState = f.DeliveryState,
            JobCount = f.JobCount,
            CreatedAt = f.CreatedAt,
            DeliveryUpdatedAt = f.CreatedAt,
        };
    }
}

/// <summary>Receipt issuance kinds.</summary>
public static class ReceiptIssuanceKinds
{
    /// <summary>The first real receipt for a ticket (§10.2).</summary>
    public const string Original = "Original";

    /// <summary>Supersedes an earlier issuance (§10.2).</summary>
    public const string Correction = "Correction";

    /// <summary>A standalone copy; never "reprints" the original issuance (§10.5).</summary>
    public const string Copy = "Copy";

    public const string PreBill = "PreBill";
    public const string Voided = "Voided";
    public const string Return = "Return";
    public const string Refund = "Refund";

    /// <summary>The kinds that take a per-ticket dedup key (§10.2).</summary>
    public static bool IsSaleReceipt(string kind) => kind is Original or Correction;

    /// <summary>
    /// Create validates against this list, so a new kind constant must be added here as well or
    /// every issuance of that kind is rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Original, Correction, Copy, PreBill, Voided, Return, Refund,
    };

}

/// <summary>Receipt issuance origin values.</summary>
public static class ReceiptIssuanceOrigins
{
    /// <summary>The live path — a rule's event (§15.1).</summary>
    public const string Rule = "Rule";

    /// <summary>An operator's choice from the documents panel (§15.2).</summary>
    public const string Manual = "Manual";

    /// <summary>Reprint of an existing kind — Original, Return, Refund, Void, PreBill.</summary>
    public const string Reprint = "Reprint";

    /// <summary>A receipt the backfill job synthesized for a ticket that somehow lacks one.</summary>
    public const string Backfill = "Backfill";

    /// <summary>
    /// A new origin must be added here too, or Create rejects it.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Rule, Manual, Reprint, Backfill };
}

/// <summary>Receipt delivery outcome states.</summary>
public static class ReceiptDeliveryStates
{
    /// <summary>Reserved; nothing the spooler has not handed over yet.</summary>
    public const string Pending = "Pending";

    /// <summary>Every job completed — spooler completion plus required server-side stages.</summary>
    public const string Printed = "Printed";

    /// <summary>§13.2: the spooler may have sent bytes and stopped before a clean OPOS completion.</summary>
    public const string Uncertain = "Uncertain";

    /// <summary>A job definitively unsent after every retry.</summary>
    public const string Failed = "Failed";

    /// <summary>§14.3: every required step definitely closed and, if required, advanced the adapter snapshot.</summary>
    public const string Confirmed = "Confirmed";

    /// <summary>Sticky review state.</summary>
    public const string Unknown = "Unknown";

    /// <summary>§10.4: confirmed-unsent fallback; not a spool failure and not manually markable.</summary>
    public const string Unavailable = "Unavailable";

    /// <summary>An operator asked for the receipt to be printed again; its recovery is pending.</summary>
    public const string ReprintRequested = "ReprintRequested";

    /// <summary>The operator cancelled the receipt's delivery; terminal.</summary>
    public const string Voided = "Voided";

    /// <summary>States a sweeper must not overwrite — a human, or the service, said so.</summary>
    public static bool IsSticky(string state) => state is Confirmed or Unknown or Unavailable or Voided;

    /// <summary>States the §13.5 report surfaces.</summary>
    public static bool NeedsAttention(string state) => state is Uncertain or Failed or Unavailable;

    /// <summary>
    /// Pending belongs to this list, so the default state passes the check in Create.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Pending, Printed, Uncertain, Failed, Confirmed, Unknown, Unavailable, ReprintRequested, Voided,
    };
}

/// <summary>Audit causes for a saleRevisionID advance.</summary>
public static class SaleRevisionCauses
{
    /// <summary>First revision for a saved ticket.</summary>
    public const string Initial = "Initial";

    /// <summary>A concurrency retry placed new business content.</summary>
    public const string Changed = "Changed";

    /// <summary>Synthetic no-op advance for a pre-feature ticket (§22.7).</summary>
    public const string Backfill = "Backfill";

    public static readonly IReadOnlyList<string> All = new[] { Initial, Changed, Backfill };
}

/// <summary>When a sale may open the cash drawer (§10.3).</summary>
public static class DrawerKickPolicies
{
    /// <summary>Only an original or return that took cash. Default.</summary>
    public const string CashSales = "CashSales";

    /// <summary>Every sale-bearing receipt.</summary>
    public const string EverySale = "EverySale";

    /// <summary>
    /// Equivalent to membership in All; both must change together when a policy is added.
    /// </summary>
    public static bool IsValid(string policy) => policy is CashSales or EverySale;

    public static readonly IReadOnlyList<string> All = new[] { CashSales, EverySale };
}
