/*
 * Rebuilds a missing Original customer-receipt issuance for a ticket created before the tenant's
 * recorded issuance start, or for any ticket when no start is recorded. EnsureBaselineAsync first
 * checks the ticket's era, then checks for existing issuance rows, then applies a rule that
 * depends on the intent. If all pass, it builds a revision-1 sale fingerprint and a payload
 * stamped as reconstructed, then saves both rows in one SaveChangesAsync. It returns true only
 * when it wrote rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// On-the-fly reconstruction of an Original receipt issuance for legacy tickets that predate receipt issuance
/// tracking and have no issuance rows. The payload is rebuilt through ReceiptPayloadBuilder and the issuance
/// is marked reconstructed.
/// </summary>
public static class LegacyReceipts
{
    public static async Task<bool> EnsureBaselineAsync(ITenantDbContext db, Ticket ticket, Guid userId, Guid? terminalId,
        IssuanceIntent? intent, DateTime now, CancellationToken ct)
    {
        var start = await ReceiptIssuanceStart.GetAsync(db, ticket.TenantId, ct);
        // A null start means no start is recorded, so every ticket is treated as legacy.
        if (start is { } s && ticket.CreatedAt >= s) return false; // at or after promotion = first-class era
        // Any existing issuance row, of any kind, counts as a baseline, so repeated calls never
        // add a second Original.
        if (await db.ReceiptIssuances.AsNoTracking().AnyAsync(i => i.TicketId == ticket.Id, ct)) return false;
        var closedLike = ticket.State is "Paid" or "Closed";
        // Automatic needs print-job evidence, and Copy always passes. Correction and OnDemand need
        // a Paid or Closed ticket. A null intent accepts only Closed or Open, so a Paid ticket is
        // refused there.
        var allowed = intent switch
        {
            IssuanceIntent.Automatic => await HasReceiptEvidenceAsync(db, ticket, ct),
            IssuanceIntent.Copy => true,
            IssuanceIntent.Correction or IssuanceIntent.OnDemand => closedLike,
            null => ticket.State is "Closed" or "Open",
            _ => false
        };
        if (!allowed) return false;

        var receipt = await db.PrintDocuments.AsNoTracking().FirstOrDefaultAsync(d =>
            d.TenantId == ticket.TenantId && d.BootstrapKey == "customer-receipt", ct);
        // Without a receipt document, OncePerSale defaults to true, and that value feeds the dedup
        // key below.
        var oncePerSale = receipt?.OncePerSale ?? true;

        var sale = SaleProjection.Of(ticket);
        var revision = SaleRevision.Create(ticket.TenantId, ticket.Id, 1, SaleFingerprint.Compute(1, sale), 1, "Backfill", now);
        var tz = (await BusinessCalendar.LoadAsync(db, ticket.TenantId, TimeProvider.System, ct)).IanaZoneId();
        var et = await ReceiptPayloadBuilder.BuildAsync(db, ticket, userId, terminalId, receipt?.Name, ct);
        var block = new IssuanceBlock("Original", 1, now, tz, revision.Fingerprint, revision.FingerprintVersion)
        {
            Reconstructed = true, ReferenceNumber = ticket.DisplayNumber
        };
        var enc = SnapshotCodec.Encode(IssuancePayload.Stamp(et, block, false));
        // JobCount is 0 and DeliveryState is Unknown because this path creates no print job.
        var issuance = ReceiptIssuance.Create(new ReceiptIssuanceFacts(
            ticket.TenantId, ticket.BranchId, ticket.Id, revision.Id, 1, receipt?.Id, "customer-receipt",
            "Original", "Backfill", DedupPolicy.DedupKeyOf("Original", oncePerSale, "customer-receipt", 1),
            userId, terminalId, now)
        {
            Snapshot = enc.Bytes, SnapshotEncoding = enc.Encoding, SnapshotBytes = enc.UncompressedBytes,
            Reconstructed = true, DeliveryState = "Unknown", JobCount = 0
        });
        db.SaleRevisions.Add(revision);
        db.ReceiptIssuances.Add(issuance);
        await db.SaveChangesAsync(ct);
        return true;
    }

    private static async Task<bool> HasReceiptEvidenceAsync(ITenantDbContext db, Ticket ticket, CancellationToken ct)
    {
        var receiptDoc = await db.PrintDocuments.AsNoTracking().Where(d =>
            d.TenantId == ticket.TenantId && d.BootstrapKey == "customer-receipt").Select(d => (Guid?)d.Id).FirstOrDefaultAsync(ct);
        // Matches a job for this ticket that is on the receipt document, or that has no document
        // and priority 0. Jobs marked Dead with no retry and no attempt are excluded.
        return await db.PrintJobs.AsNoTracking().AnyAsync(j =>
            j.TicketId == ticket.Id
            && (j.DocumentId == receiptDoc || (j.DocumentId == null && j.Priority == 0))
            && !(j.Status == "Dead" && j.RetryCount == 0 && j.AttemptedAt == null), ct);
    }
}
