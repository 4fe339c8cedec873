/*
 * Builds a read-only view of one purchase invoice for a tenant by loading the invoice with its
 * lines, then resolving supplier, branch, store, item and unit details with separate untracked
 * queries keyed on the invoice's ids. Return quantities per line and return totals come from
 * PurchaseInvoiceReturns, and the linked return documents are listed in creation order. Each line
 * is projected in line-number order through dictionary lookups, with empty names or default modes
 * where an item or unit is not found. Everything is assembled into one PurchaseInvoiceDto.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Returns;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Invoices;

/// <summary>
/// قراءة فاتورة الشراء مع بيانات المورد والفرع والمخزن والأسطر والمرتجعات.
/// </summary>
public static class PurchaseInvoiceReader
{
    /// <summary>فاتورة بصنفيها ووحداتهما، بأسماء معروضة حية والتتبع/التكلفة الحاليين لكل صنف.</summary>
    public static async Task<PurchaseInvoiceDto> ReadAsync(
        ITenantDbContext db, Guid tenantId, string timeZone, Guid invoiceId, CancellationToken ct)
    {
        // The tenant filter applies to the invoice itself, and a missing or foreign invoice raises
        // NotFoundException. Lines are included because every later lookup is derived from them.
        var inv = await db.PurchaseInvoices.AsNoTracking().Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == invoiceId && p.TenantId == tenantId, ct)
            ?? throw new NotFoundException(nameof(PurchaseInvoice), invoiceId);

        // FirstAsync throws if the supplier row is absent, unlike the branch and store lookups
        // below, which fall back to an empty name.
        var supplier = await db.Suppliers.AsNoTracking().Where(s => s.Id == inv.SupplierId)
            .Select(s => new { s.NameAr, s.NameEn, s.CurrentBalance }).FirstAsync(ct);
        var branch = await db.Branches.AsNoTracking().Where(b => b.Id == inv.BranchId)
            .Select(b => b.Name).FirstOrDefaultAsync(ct) ?? string.Empty;
        var store = await db.Stores.AsNoTracking().Where(s => s.Id == inv.StoreId)
            .Select(s => s.Name).FirstOrDefaultAsync(ct) ?? string.Empty;

        // Distinct keeps the IN list short when several lines share an item, and the dictionary
        // keys the results by item id for per-line lookup.
        var itemIds = inv.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        var items = await db.InventoryItems.AsNoTracking().Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn, i.BaseUomId, i.TrackingMode, i.CostingMethod })
            .ToDictionaryAsync(i => i.Id, ct);

        // Base units are added to the line units so that one query resolves both. For example, a
        // line bought in boxes of an item kept in pieces needs both units here.
        var uomIds = inv.Lines.Select(l => l.UomId)
            .Concat(items.Values.Select(i => i.BaseUomId)).Distinct().ToList();
        var units = await db.UnitsOfMeasurement.AsNoTracking().Where(u => uomIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name, u.NameAr, u.ConversionFactor })
            .ToDictionaryAsync(u => u.Id, ct);

        // الكمية المُرجَعة لكل سطر + إجماليات المرتجعات على الفاتورة.
        var returned = await PurchaseInvoiceReturns.LoadAsync(db, tenantId, inv.Id, ct);

        // سجل مستندات المرتجع المرتبطة بالفاتورة بترتيب إنشائها.
        var returnRows = await db.SupplierReturns.AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.PurchaseInvoiceId == inv.Id)
            .OrderBy(r => r.CreatedAt)
            .Select(r => new { r.Id, r.Number, r.CreatedAt, r.Reason, r.NetTotal })
            .ToListAsync(ct);
        // SpecifyKind marks the stored time as UTC without shifting its value.
        var returnRefs = returnRows.Select(r => new PurchaseInvoiceReturnRefDto(
            r.Id, r.Number, DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc), r.Reason, r.NetTotal)).ToList();

        // إسناد التوريد إلى أمر الشراء: رقم أمر الشراء الحاضر.
        string? poNumber = null;
        // The order number stays null when the invoice has no order link or the order row is not
        // found.
        if (inv.PurchaseOrderId is { } poId)
            poNumber = await db.PurchaseOrders.AsNoTracking().Where(p => p.Id == poId)
                .Select(p => p.PoNumber).FirstOrDefaultAsync(ct);

        // مصدر الدفع المسجّل مع الفاتورة — الجانب المقابل لـPaidNow.
        var paymentSource = await db.SupplierTransactions.AsNoTracking()
            .Where(t => t.DocumentId == inv.Id && t.Type == "Payment")
            .Select(t => t.PaymentSource).FirstOrDefaultAsync(ct);

        var lines = inv.Lines.OrderBy(l => l.LineNumber).Select(l =>
        {
            // If the item or unit is missing, TryGetValue leaves the variable null, and the DTO
            // fields below fall back to empty strings or defaults.
            items.TryGetValue(l.InventoryItemId, out var it);
            units.TryGetValue(l.UomId, out var u);
            var baseUom = it is not null && units.TryGetValue(it.BaseUomId, out var bu) ? bu : null;
            // Without a resolvable base unit, a factor of 1 is used, so the line unit is treated
            // as its own base.
            var baseFactor = baseUom?.ConversionFactor ?? 1m;
            // Received base quantity feeds both the paid base quantity and the quantity still
            // returnable after returns.
            var received = SupplierReturnMath.ReceivedBase(l.ReceivedBaseQuantity, l.Quantity, l.BonusQuantity,
                u?.ConversionFactor ?? 1m, baseFactor);
            // Per-line return data from the loaded returns; presets are sorted ordinally so their
            // order is stable across calls.
            var ret = returned.For(l.Id);
            return new PurchaseInvoiceLineDto(l.Id, l.LineNumber, l.InventoryItemId, it?.NameAr ?? string.Empty,
                it?.NameEn ?? string.Empty, l.UomId, u?.Name ?? string.Empty, u?.NameAr ?? string.Empty,
                l.Quantity, l.BonusQuantity, l.UnitPrice, l.LineDiscount, l.LineNet, l.UnitCost,
                l.BatchNumber, l.ExpiryDate is { } d ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null,
                l.SerialNumberList.ToList(), l.PurchaseOrderLineId,
                received, SupplierReturnMath.PaidBase(received, l.Quantity, l.BonusQuantity),
                ret.BaseQuantity, SupplierReturnMath.RemainingBase(received, ret.BaseQuantity),
                ret.Net,
                ret.Presets.OrderBy(p => p, StringComparer.Ordinal).ToList(),
                it?.TrackingMode ?? "Basic", it?.CostingMethod ?? "WeightedAverage",
                it?.BaseUomId ?? l.UomId, baseUom?.Name ?? string.Empty, baseUom?.NameAr ?? string.Empty);
        }).ToList();

        // The supplier balance is passed through Piasters.ToEgp, while the invoice amounts are
        // passed as stored.
        return new PurchaseInvoiceDto(inv.Id, inv.Number, inv.SupplierId, supplier.NameAr, supplier.NameEn,
            inv.BranchId, inv.PurchaseOrderId, poNumber, inv.SupplierInvoiceNumber,
            inv.SupplierInvoiceDate is { } sd ? DateTime.SpecifyKind(sd, DateTimeKind.Utc) : null,
            inv.Subtotal, inv.InvoiceDiscount, inv.VatAmount, inv.NetTotal, inv.PaidNow, paymentSource,
            inv.Status, inv.Notes, DateTime.SpecifyKind(inv.CreatedAt, DateTimeKind.Utc),
            Piasters.ToEgp(supplier.CurrentBalance), lines,
            returned.Subtotal, returned.Discount, returned.Vat, returnRefs,
            branch, timeZone, inv.StoreId, store);
    }
}
