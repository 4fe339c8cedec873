using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Services;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Printing.Core.Layout;
using Alnerio.Printing.Core.Rendering;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Builds a PDF preview of an issued receipt from its stored snapshot, or from its source row's
/// snapshot when it has none, with the current branch logo applied.
/// </summary>
public class GetReceiptPreviewQueryHandler : IRequestHandler<GetReceiptPreviewQuery, TemplatePreviewDto>
{
    private readonly ITenantDbContext db;
    private readonly ILoggerFactory loggers;

    public GetReceiptPreviewQueryHandler(ITenantDbContext db, ILoggerFactory loggers)
    {
        this.db = db;
        this.loggers = loggers;
    }

    public async Task<TemplatePreviewDto> Handle(GetReceiptPreviewQuery request, CancellationToken ct)
    {
        // Read-only query, so no tracking. An unknown id fails with a domain error rather than
        // returning an empty preview.
        ReceiptIssuance issuance = await db.ReceiptIssuances.AsNoTracking().FirstOrDefaultAsync(i => i.Id == request.IssuanceId, ct)
            ?? throw new Domain.Common.DomainException("RECEIPT_ISSUANCE_NOT_FOUND", "That receipt does not exist.");

        // Preview what was *actually* issued: prefer the stored snapshot (exact).
        string? snap;
        if (issuance.Snapshot is not null)
        {
            snap = SnapshotCodec.Decode(issuance.Snapshot, issuance.SnapshotEncoding, issuance.SnapshotBytes);
        }
        else
        {
            // LEGACY V1 ROW (never previewed): the original issue stored no snapshot
            // or original_transaction_id, and Reprint read it from the ORIGINAL
            // issuance row. Replicate that, restamped with THIS row's kind + time so
            // an older receipt's dates/type aren't carried into a new copy. A row with no
            // source, or whose source kept no snapshot either, is reported as not found.
            var orig = await db.ReceiptIssuances.AsNoTracking()
                .Where(i => i.Id == issuance.SourceIssuanceId && i.Snapshot != null)
                .Select(i => new { i.Snapshot, i.SnapshotEncoding, i.SnapshotBytes })
                .FirstOrDefaultAsync(ct)
                ?? throw new Domain.Common.DomainException("RECEIPT_ISSUANCE_NOT_FOUND", "That receipt does not exist.");

            // A source snapshot in which Read finds no issuance block passes through unchanged.
            string? origSnap = SnapshotCodec.Decode(orig.Snapshot, orig.SnapshotEncoding, orig.SnapshotBytes);
            IssuanceBlock? core = IssuancePayload.Read(origSnap);
            snap = core is not null
                ? IssuancePayload.Stamp(origSnap!, core with
                {
                    Kind = issuance.Kind,
                    CopyOfKind = core.Kind,
                    CopyOfIssuedAt = core.IssuedAt,
                    IssuedAt = issuance.CreatedAt
                })
                : origSnap;
        }

        // The logo always comes from current branding, even when the snapshot is exact, so a
        // changed logo shows on old receipts.
        snap = IssuancePayload.WithLogo(snap, (await ReceiptBranding.LoadAsync(db, issuance.TenantId, issuance.BranchId, ct)).LogoUrl);

        PrintTemplate? template = issuance.TemplateId is { } tid
            ? await db.PrintTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct)
            : null;

        // Without an explicit or existing template, the tenant's active receipt template is used,
        // with a default one preferred because true sorts before false when descending.
        template ??= await db.PrintTemplates.AsNoTracking()
            .Where(t => t.TenantId == issuance.TenantId && t.TemplateType == "Receipt" && t.IsActive)
            .OrderByDescending(t => t.IsDefault)
            .FirstOrDefaultAsync(ct);

        string content = template?.Content ?? "{}";
        ReceiptRenderer renderer = new(loggers.CreateLogger<ReceiptRenderer>());
        // 80 is the paper width used when no template is found, and it also feeds width
        // resolution.
        int fallbackPaper = template?.PaperWidth ?? 80;
        byte[] pdf = renderer.RenderFromBlocks(content, snap, fallbackPaper);
        ReceiptWidth width = ReceiptRenderer.ResolveWidth(content, fallbackPaper);
        string base64 = Convert.ToBase64String(pdf);
        return new TemplatePreviewDto(base64, width.WidthMm, width.Dots, width.TemplateWidthMm,
            null, null, null, width.Clamped);
    }
}
