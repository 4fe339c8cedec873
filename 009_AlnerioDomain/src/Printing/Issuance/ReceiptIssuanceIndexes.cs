/*
 * Index names kept as constants: receipt dedup, sale revision per ticket, and pending deferred
 * events.
 */
namespace Alnerio.Domain.Printing.Issuance;

public static class ReceiptIssuanceIndexes
{
    public const string DedupUnique = "UX_receipt_issuances_dedup";
    public const string RevisionUnique = "UX_sale_revisions_ticket_revision";
    public const string DeferredPending = "IX_deferred_events_pending";
}
