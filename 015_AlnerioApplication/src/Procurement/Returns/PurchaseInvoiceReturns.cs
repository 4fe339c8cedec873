/*
 * Sums the quantities and amounts returned to the supplier against purchase invoices, keyed by
 * invoice line. ReturnedBaseByLineAsync serves many invoices at once and returns only base
 * quantities. LoadAsync serves one invoice and also totals the return headers. Both run
 * no-tracking queries, so the loaded rows are read-only snapshots.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>Matching datasette multi-return ke baris invoice asal.</summary>
public static class PurchaseInvoiceReturns
{
    /// <summary>Total base qty retur non-void untuk SEMUA basis faktur yg diberikan,
    /// dikelompokkan per invoice-line. Batch 1 query (anti N+1, wajib untuk list &gt;500 faktur).</summary>
    public static async Task<Dictionary<Guid, decimal>> ReturnedBaseByLineAsync(
        ITenantDbContext db,
        Guid tenantId,
        IReadOnlyCollection<Guid> invoiceIds,
        CancellationToken ct)
    {
        // With no invoice IDs there is nothing to match, so the database round trip is skipped and
        // an empty map is returned.
        if (invoiceIds.Count == 0) return new Dictionary<Guid, decimal>();
        // The tenant filter is on the return lines, and the invoice filter is on the joined return
        // headers. Lines with no invoice-line link are dropped, which is what makes the later
        // .Value safe.
        var rows = await db.SupplierReturnLines.AsNoTracking()
            .Where(l => l.TenantId == tenantId && l.PurchaseInvoiceLineId != null)
            .Join(db.SupplierReturns.AsNoTracking()
                    .Where(r => r.PurchaseInvoiceId != null && invoiceIds.Contains(r.PurchaseInvoiceId!.Value)),
                l => l.SupplierReturnId, r => r.Id,
                (l, _) => new { InvoiceLineId = l.PurchaseInvoiceLineId!.Value, l.QuantityInBaseUnit })
            .ToListAsync(ct);
        // Lines from several returns against the same invoice line are merged. For example,
        // quantities 2 and 3 give 5 before RoundBase is applied.
        return rows.GroupBy(r => r.InvoiceLineId)
            .ToDictionary(g => g.Key, g => Domain.Procurement.Services.SupplierReturnMath.RoundBase(
                g.Sum(x => x.QuantityInBaseUnit)));
    }

    /// <summary>Total dikembalikan per line faktur + jumlah retur non-void (untuk stempel header).</summary>
    public static async Task<InvoiceReturned> LoadAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid invoiceId,
        CancellationToken ct)
    {
        // Total dari HEADER retur (bukan jumlah selisih line) — datasette: subtotal/
        // diskon/PPn retur dihitung di level faktur, sehingga balik totalnya ditagihkan penuh.
        var headers = await db.SupplierReturns.AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.PurchaseInvoiceId == invoiceId)
            .Select(r => new { r.Id, r.Subtotal, r.DiscountAmount, r.VatAmount })
            .ToListAsync(ct);
        // An invoice with no return headers gets the shared None result, and the line query is
        // skipped.
        if (headers.Count == 0) return InvoiceReturned.None;

        var returnIds = headers.Select(h => h.Id).ToList();

        var rows = await db.SupplierReturnLines.AsNoTracking()
            .Where(l => returnIds.Contains(l.SupplierReturnId) && l.PurchaseInvoiceLineId != null)
            .Select(l => new
            {
                InvoiceLineId = l.PurchaseInvoiceLineId!.Value,
                l.QuantityInBaseUnit,
                l.LineNet,
                l.PricePreset,
            })
            .ToListAsync(ct);

        // For each invoice line, this sums the quantity and LineNet, and collects the distinct
        // PricePreset values into a set.
        var byLine = rows.GroupBy(l => l.InvoiceLineId)
            .ToDictionary(g => g.Key, g => new InvoiceLineReturned(
                Domain.Procurement.Services.SupplierReturnMath.RoundBase(g.Sum(x => x.QuantityInBaseUnit)),
                Domain.Procurement.Services.SupplierReturnMath.RoundMoney(g.Sum(x => x.LineNet)),
                g.Select(x => x.PricePreset).ToHashSet()));

        // The header count is the number of returns matched to this invoice, whether or not any of
        // their lines link to invoice lines.
        return new InvoiceReturned(byLine,
            Domain.Procurement.Services.SupplierReturnMath.RoundMoney(headers.Sum(h => h.Subtotal)),
            Domain.Procurement.Services.SupplierReturnMath.RoundMoney(headers.Sum(h => h.DiscountAmount)),
            Domain.Procurement.Services.SupplierReturnMath.RoundMoney(headers.Sum(h => h.VatAmount)),
            headers.Count);
    }
}
