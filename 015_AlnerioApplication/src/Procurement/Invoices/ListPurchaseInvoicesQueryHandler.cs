using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Procurement.Returns;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Invoices;

/// <summary>List of purchase invoices with totals and line counts (paginated).</summary>
public sealed class ListPurchaseInvoicesQueryHandler(
    ICurrentTenantService tenant, ITenantDbContext db) : IRequestHandler<ListPurchaseInvoicesQuery, PagedResult<PurchaseInvoiceSummaryDto>>
{
    public async Task<PagedResult<PurchaseInvoiceSummaryDto>> Handle(ListPurchaseInvoicesQuery request, CancellationToken ct)
    {
        // Page is at least 1 and page size 1 to 100, so a page size of 500 becomes 100 and Skip
        // never goes negative.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);
        var query = db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.TenantId == tenant.TenantId && p.SupplierId == request.SupplierId);
        // Optional BranchId filter.
        if (request.BranchId is { } branchId)
            query = query.Where(p => p.BranchId == branchId);
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // Match the invoice number or the supplier's own invoice number; the filter runs in SQL.
            var upper = request.Search.Trim().ToUpperInvariant();
            // Both sides are upper-cased so the match ignores case regardless of the database
            // collation.
            query = query.Where(p => p.Number.ToUpper().Contains(upper) ||
                (p.SupplierInvoiceNumber != null && p.SupplierInvoiceNumber.ToUpper().Contains(upper)));
        }
        // The total is counted before paging so it covers every matching invoice, not just this
        // page.
        var total = await query.CountAsync(ct);
        // Resolve the page of invoices first, then count their lines and check whether any line still
        // has a returnable balance only for that page, in batch.
        var pageInvoices = await query.OrderByDescending(p => p.CreatedAt).ThenByDescending(p => p.Number)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(p => new { p.Id, p.Number, p.SupplierInvoiceNumber, p.SupplierInvoiceDate, p.CreatedAt, p.NetTotal, p.StoreId })
            .ToListAsync(ct);

        var invoiceIds = pageInvoices.Select(r => r.Id).ToList();

        // Líneas con saldo devolvible — para saber si la factura tiene algo POR DEVOLVER a proveedor, sin
        // mezclarlo con la mercancía todavía PENDIENTE de entrar en almacén.
        var lines = await db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => invoiceIds.Contains(l.PurchaseInvoiceId))
            .Select(l => new { l.Id, l.PurchaseInvoiceId, l.InventoryItemId, l.UomId, l.Quantity, l.BonusQuantity, l.ReceivedBaseQuantity })
            .ToListAsync(ct);
        var returned = await PurchaseInvoiceReturns.ReturnedBaseByLineAsync(db, tenant.TenantId, invoiceIds, ct);

        // Factores de la UoM de la línea y de la UoM base de su artículo — normalizar lo YA devuelto, que está
        // acumulado en base, para comparar contra lo devolvible también en base (ver SupplierReturnMath).
        var legacyItems = lines.Where(l => l.ReceivedBaseQuantity is null).Select(l => l.InventoryItemId).Distinct().ToList();
        // Items and unit factors are only loaded when some line lacks a stored received quantity,
        // so a page of lines that all carry ReceivedBaseQuantity skips both queries.
        var baseUnitOf = legacyItems.Count == 0 ? new Dictionary<Guid, Guid>()
            : await db.InventoryItems.AsNoTracking().Where(i => legacyItems.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, i => i.BaseUomId, ct);
        // Factors are looked up for every unit of the tenant rather than just the ones in use; a
        // missing factor falls back to 1 below.
        var factors = baseUnitOf.Count == 0 ? new Dictionary<Guid, decimal>()
            : await db.UnitsOfMeasurement.AsNoTracking().Where(u => u.TenantId == tenant.TenantId)
                .ToDictionaryAsync(u => u.Id, u => u.ConversionFactor, ct);

        // An invoice counts as returnable only if at least one of its lines has a positive base
        // balance; an invoice with no lines on this page's set yields false.
        bool HasReturnableBalance(Guid invoiceId) => lines.Where(l => l.PurchaseInvoiceId == invoiceId).Any(l =>
        {
            // Solo lo YA RECIBIDO en almacén es devolvible aquí (1ª devolución ≤ recibido); lo aún pendiente
            // se resuelve anulando/refacturando, no devolviéndolo a proveedor.
            var received = l.ReceivedBaseQuantity ?? SupplierReturnMath.ReceivedBase(null, l.Quantity, l.BonusQuantity,
                factors.GetValueOrDefault(l.UomId, 1m), factors.GetValueOrDefault(baseUnitOf.GetValueOrDefault(l.InventoryItemId), 1m));
            // Already-returned quantities are accumulated in base units, so they are compared
            // against the base received amount; a line with no returns defaults to zero returned.
            return SupplierReturnMath.RemainingBase(received, returned.GetValueOrDefault(l.Id)) > 0;
        });

        // Dates are marked UTC because values read back from the database carry no kind.
        var items = pageInvoices.Select(r => new PurchaseInvoiceSummaryDto(
            r.Id, r.Number, r.SupplierInvoiceNumber,
            r.SupplierInvoiceDate is { } sd ? DateTime.SpecifyKind(sd, DateTimeKind.Utc) : null,
            DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc),
            r.NetTotal, lines.Count(l => l.PurchaseInvoiceId == r.Id),
            HasReturnableBalance(r.Id),
            StoreId: r.StoreId)).ToList();
        return new PagedResult<PurchaseInvoiceSummaryDto>(items, total, page, pageSize);
    }
}
