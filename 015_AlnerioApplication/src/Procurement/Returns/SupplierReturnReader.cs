/*
 * Loads one supplier return by id within a tenant and flattens it, with its related records, into
 * a read-only SupplierReturnDto. Every query is no-tracking. The return and its supplier must
 * exist. Branch, store, invoice, refund method, creator, settings, item and unit lookups fall back
 * to empty strings or nulls when no row matches. Lines come out ordered by line number and ledger
 * rows by sequence, and stored date-times are marked as UTC before they leave the method.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Assembles the <see cref="SupplierReturnDto"/> presentation model for a supplier return from
/// read queries — lines with resolved names + units, header with supplier/branch/store/invoice/
/// refund-method labels, the tenant legal name, and the supplier ledger rows posted by the return.
/// </summary>
public static class SupplierReturnReader
{
    /// <summary>
    /// The timeZone argument is copied into the DTO unchanged; no date here is converted with it.
    /// </summary>
    public static async Task<SupplierReturnDto> ReadAsync(
        ITenantDbContext db, Guid tenantId, string timeZone, Guid returnId, CancellationToken ct)
    {
        // Filtering on both id and tenant makes a return owned by another tenant raise
        // NotFoundException just like an unknown id. Include loads the lines together with the
        // header, so the line mapping below needs no further query.
        var ret = await db.SupplierReturns.AsNoTracking()
                      .Include(r => r.Lines)
                      .FirstOrDefaultAsync(r => r.Id == returnId && r.TenantId == tenantId, ct)
                  ?? throw new NotFoundException(nameof(SupplierReturn), returnId);

        // FirstAsync, unlike the lookups that follow, throws when no supplier row matches, so the
        // DTO is never built without supplier details.
        var supplier = await db.Suppliers.AsNoTracking().Where(s => s.Id == ret.SupplierId)
            .Select(s => new { s.NameAr, s.NameEn, s.Phone, s.CurrentBalance }).FirstAsync(ct);

        // A missing branch or store gives an empty name rather than an error.
        var branchName = await db.Branches.AsNoTracking().Where(b => b.Id == ret.BranchId)
                             .Select(b => b.Name).FirstOrDefaultAsync(ct) ?? string.Empty;
        var storeName = await db.Stores.AsNoTracking().Where(s => s.Id == ret.StoreId)
                            .Select(s => s.Name).FirstOrDefaultAsync(ct) ?? string.Empty;

        string? invoiceNumber = null, invoiceSupplierInv = null;
        // The invoice and refund-method labels are queried only when the return holds the matching
        // id. An id that matches no row leaves both labels null.
        if (ret.PurchaseInvoiceId is { } invoiceId)
        {
            var inv = await db.PurchaseInvoices.AsNoTracking().Where(p => p.Id == invoiceId)
                .Select(p => new { p.Number, p.SupplierInvoiceNumber }).FirstOrDefaultAsync(ct);
            invoiceNumber = inv?.Number;
            invoiceSupplierInv = inv?.SupplierInvoiceNumber;
        }

        string? refundMethodName = null, refundMethodNameAr = null;
        if (ret.RefundMethodId is { } methodId)
        {
            var m = await db.PaymentMethods.AsNoTracking().Where(p => p.Id == methodId)
                .Select(p => new { p.Name, p.NameAr }).FirstOrDefaultAsync(ct);
            refundMethodName = m?.Name;
            refundMethodNameAr = m?.NameAr;
        }

        // The creator name stays null when no profile matches.
        var createdByName = await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == ret.CreatedByUserId).Select(u => u.FullName).FirstOrDefaultAsync(ct);

        // Tenant legal name.
        var settings = await db.TenantSettings.AsNoTracking().FirstOrDefaultAsync(s => s.TenantId == tenantId, ct);

        // Resolve item + unit names in two batched lookups.
        var itemIds = ret.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        // Distinct ids keep each batched lookup small. For example, five lines that share two
        // items query only two ids. The results are keyed by id for the per-line lookups below.
        var items = await db.InventoryItems.AsNoTracking().Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn }).ToDictionaryAsync(i => i.Id, ct);
        var uomIds = ret.Lines.Select(l => l.UomId).Distinct().ToList();
        var units = await db.UnitsOfMeasurement.AsNoTracking().Where(u => uomIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name, u.NameAr }).ToDictionaryAsync(u => u.Id, ct);

        // TryGetValue leaves item or unit null on a miss, so a line with an unknown item or unit
        // gets empty names instead of failing. SpecifyKind changes only the Kind of the expiry
        // date, not its clock value. The serial numbers are copied into a new list.
        var lines = ret.Lines.OrderBy(l => l.LineNumber).Select(l =>
        {
            items.TryGetValue(l.InventoryItemId, out var item);
            units.TryGetValue(l.UomId, out var unit);
            return new SupplierReturnLineDto(
                l.Id, l.LineNumber, l.InventoryItemId,
                item?.NameAr ?? string.Empty, item?.NameEn ?? string.Empty,
                l.UomId, unit?.Name ?? string.Empty, unit?.NameAr ?? string.Empty,
                l.Quantity, l.QuantityInBaseUnit, l.UnitPrice, l.LineNet,
                l.PricePreset, l.PurchaseInvoiceLineId,
                l.BatchStockId, l.BatchNumber,
                l.ExpiryDate is { } exp ? DateTime.SpecifyKind(exp, DateTimeKind.Utc) : null,
                l.SerialNumberList.ToList(), l.CarryingCost);
        }).ToList();

        // Supplier ledger rows posted by this return, in sequence order.
        var ledger = (await db.SupplierTransactions.AsNoTracking()
                .Where(t => t.TenantId == tenantId && t.SupplierId == ret.SupplierId
                            && t.DocumentType == "SupplierReturn" && t.DocumentId == ret.Id)
                .OrderBy(t => t.Sequence).ToListAsync(ct))
            .Select(t => new SupplierReturnLedgerRowDto(
                t.Id, t.Sequence, t.Type, Piasters.ToEgp(t.Amount), t.PaymentSource,
                DateTime.SpecifyKind(t.CreatedAt, DateTimeKind.Utc), t.Notes)).ToList();

        // The ledger projection runs in memory after ToListAsync, where Piasters.ToEgp converts
        // each amount. SupplierBalance is the supplier's current balance at read time, also passed
        // through Piasters.ToEgp, while the return's own totals are copied as stored. ShopName
        // falls back to an empty string, but ShopNameAr can be null.
        return new SupplierReturnDto(
            Id: ret.Id, Number: ret.Number, SupplierId: ret.SupplierId,
            SupplierNameAr: supplier.NameAr, SupplierNameEn: supplier.NameEn, SupplierPhone: supplier.Phone,
            BranchId: ret.BranchId, BranchName: branchName, StoreId: ret.StoreId, StoreName: storeName,
            PurchaseInvoiceId: ret.PurchaseInvoiceId, PurchaseInvoiceNumber: invoiceNumber, SupplierInvoiceNumber: invoiceSupplierInv,
            Reason: ret.Reason, Notes: ret.Notes, RepresentativeName: ret.RepresentativeName,
            Subtotal: ret.Subtotal, DiscountAmount: ret.DiscountAmount, VatAmount: ret.VatAmount,
            NetTotal: ret.NetTotal, CarryingCost: ret.CarryingCost, RefundNow: ret.RefundNow,
            RefundSource: ret.RefundSource, RefundMethodId: ret.RefundMethodId,
            RefundMethodName: refundMethodName, RefundMethodNameAr: refundMethodNameAr,
            CreditNoteReference: ret.CreditNoteReference,
            CreditNoteDate: ret.CreditNoteDate is { } cn ? DateTime.SpecifyKind(cn, DateTimeKind.Utc) : null,
            CreditedAmount: ret.CreditedAmount, Status: ret.Status,
            CreatedAt: DateTime.SpecifyKind(ret.CreatedAt, DateTimeKind.Utc),
            CreatedByName: createdByName,
            SupplierBalance: Piasters.ToEgp(supplier.CurrentBalance),
            ShopName: settings?.BusinessName ?? string.Empty, ShopNameAr: settings?.BusinessNameAr,
            TimeZone: timeZone,
            Lines: lines,
            LedgerRows: ledger);
    }
}
