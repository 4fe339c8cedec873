using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Issuance;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

// The Ticket-header retained-receipt chip (present even after Sale State
// is void; a receipt chip persists while any issuance or print job exists). Computed on the
// Ticket-detail read alongside the transaction, but its own DTO — never re-enveloped as
// `TicketDetailDto` (the receipt read, the mixin/`GetReceiptStatus`, and the chip must
// all resolve to one schema; a "status" field emitted as a mixin silently drops in arrays
// and lets the web client compute its own tiered color — `docs/v3/web-ui.md` §13 rule 7).
public static class TicketReceiptChips
{
    // The chip shows the ticket's newest `customer-receipt` issuance; the newest sale receipt
    // among them (`customer-receipt` or `reprint` kind) carries the fingerprint drift — the
    // marker is colored by backend tier.
    public static async Task<TicketReceiptChipDto?> ForTicketAsync(
        ITenantDbContext db, Ticket ticket, CancellationToken ct)
    {
        // `i.Reconstructed` rides the projection (the TicketDetail batch-load
        // precedent) for the chip + dropdown reconstructed marker;
        // never on the revision DTOs.
        var receipts = await db.ReceiptIssuances.AsNoTracking()
            .Where(i => i.TicketId == ticket.Id
                && i.DocumentKey == "customer-receipt")
            .OrderByDescending(i => i.CreatedAt)
            .Select(i => new
            {
                i.Id,
                i.Kind,
                i.Revision,
                i.DeliveryState,
                i.CreatedAt,
                i.Reconstructed,
                i.DispatchGeneration,
                i.SaleRevisionId,
                i.DuplicatePossible,
            })
            .ToListAsync(ct);

        // A ticket with no `customer-receipt` issuance gets no chip at all, so callers must handle
        // null.
        if (receipts.Count == 0) return null;

        // Rows are ordered newest first by `CreatedAt`, so index zero is the newest issuance of
        // any kind.
        var newest = receipts[0];
        // The sale receipt can differ from the newest row when newer issuances are not sale
        // receipts; it stays null when none qualifies.
        var sale = receipts.FirstOrDefault(i => ReceiptIssuanceKinds.IsSaleReceipt(i.Kind));

        // The drift tier applies only to a live Sale State — a voided ticket's banner owns
        // the guidance and the receipt history carries the variants.
        var drifted = false;
        // Drift is checked only against the newest sale receipt and is skipped for a `Voided`
        // ticket, leaving `drifted` false there.
        if (sale is not null && ticket.State != "Voided")
        {
            // Reads the stored fingerprint and its version so the live ticket is recomputed under
            // the same version it was issued with.
            var revision = await db.SaleRevisions.AsNoTracking()
                .Where(r => r.Id == sale.SaleRevisionId)
                .Select(r => new { r.Fingerprint, r.FingerprintVersion })
                .FirstOrDefaultAsync(ct);
            // A missing sale revision counts as no drift rather than an error.
            drifted = revision is not null
                && SaleFingerprint.Compute(revision.FingerprintVersion, SaleProjection.Of(ticket)) != revision.Fingerprint;
        }

        return new TicketReceiptChipDto(
            newest.Id, newest.Kind, newest.Revision, newest.DeliveryState, newest.CreatedAt,
            newest.Reconstructed, drifted, newest.DispatchGeneration, sale?.Id,
            newest.DuplicatePossible);
    }
}
