/*
 * Serves one page of a tenant's supplier returns, filtered and newest first. Handle turns the
 * requested dates into a UTC range through the tenant's business calendar and builds a single
 * tenant-scoped query with optional filters. It counts that query, then reads one page of it.
 * Supplier, branch, store and invoice names are loaded in separate lookups for only the ids on
 * that page. They are then joined in memory into summary DTOs, with empty strings where a name is
 * not found.
 */
using System.Linq.Expressions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Returns;

public sealed class ListSupplierReturnsQueryHandler
    : IRequestHandler<ListSupplierReturnsQuery, PagedResult<SupplierReturnSummaryDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public ListSupplierReturnsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<PagedResult<SupplierReturnSummaryDto>> Handle(ListSupplierReturnsQuery request, CancellationToken ct)
    {
        // Resolve the tenant's business day once up front — every range request uses it.
        var businessCalendar = await _calendar.GetAsync(ct);

        // Either bound can come back null; a null bound adds no filter on that side below.
        var (from, to) = businessCalendar.RangeUtc(request.From, request.To);
        // The adjusted page and size, not the requested ones, are echoed in the result: a page
        // size of 0 becomes 1 and 500 becomes 200.
        var page = Math.Max(1, request.Page);
        var size = Math.Clamp(request.PageSize, 1, 200);

        var q = _db.SupplierReturns.AsNoTracking().Where(r => r.TenantId == _tenant.TenantId);
        if (request.SupplierId is { } supplierId) q = q.Where(r => r.SupplierId == supplierId);
        if (request.BranchId is { } branchId) q = q.Where(r => r.BranchId == branchId);
        if (from is { } lowerBound) q = q.Where(r => r.CreatedAt >= lowerBound);
        // The upper bound is exclusive, so a return created exactly at `to` is left out.
        if (to is { } upperBound) q = q.Where(r => r.CreatedAt < upperBound);
        // Returns with a zero or negative net total never count as awaiting a credit note.
        if (request.AwaitingCreditNote) q = q.Where(r => r.CreditedAmount == null && r.NetTotal > 0);

        // Counted before Skip/Take, so the total covers every matching row, not just this page.
        var total = await q.CountAsync(ct);

        // Number breaks ties between equal CreatedAt values so page boundaries are deterministic;
        // page 3 of size 20 skips 40 rows.
        var rows = await q.OrderByDescending(r => r.CreatedAt)
            .ThenByDescending(r => r.Number)
            .Skip((page - 1) * size)
            .Take(size)
            .Select(r => new
            {
                r.Id,
                r.Number,
                r.SupplierId,
                r.BranchId,
                r.StoreId,
                r.PurchaseInvoiceId,
                r.Reason,
                r.NetTotal,
                r.CarryingCost,
                r.RefundNow,
                r.CreditNoteReference,
                r.CreditedAmount,
                r.CreatedAt,
                LineCount = r.Lines.Count
            })
            .ToListAsync(ct);

        var supplierIds = rows.Select(r => r.SupplierId).Distinct().ToList();
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .Select(s => new { s.Id, s.NameAr, s.NameEn })
            .ToDictionaryAsync(s => s.Id, ct);

        var branchIds = rows.Select(r => r.BranchId).Distinct().ToList();
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var storeIds = rows.Select(r => r.StoreId).Distinct().ToList();
        var stores = await _db.Stores.AsNoTracking()
            .Where(st => storeIds.Contains(st.Id))
            .ToDictionaryAsync(st => st.Id, st => st.Name, ct);

        var invoiceIds = rows.Where(r => r.PurchaseInvoiceId is not null)
            .Select(r => r.PurchaseInvoiceId!.Value)
            .Distinct().ToList();
        // With no linked invoices the database round trip is skipped.
        var invoices = invoiceIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.PurchaseInvoices.AsNoTracking()
                .Where(p => invoiceIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Number, ct);

        // When a supplier is missing, sup stays null, so the English name also falls back to
        // empty. The invoice number stays null both for returns without an invoice and for ids
        // that were not found.
        var items = rows.Select(r => new SupplierReturnSummaryDto(
            r.Id,
            r.Number,
            r.SupplierId,
            suppliers.TryGetValue(r.SupplierId, out var sup) ? sup.NameAr : string.Empty,
            sup?.NameEn ?? string.Empty,
            r.BranchId,
            branches.TryGetValue(r.BranchId, out var br) ? br : string.Empty,
            r.PurchaseInvoiceId,
            r.PurchaseInvoiceId is { } pid && invoices.TryGetValue(pid, out var num) ? num : null,
            r.Reason,
            r.NetTotal,
            r.CarryingCost,
            r.RefundNow,
            r.CreditNoteReference,
            r.CreditedAmount,
            // Stored as UTC — stamp it so consumers serialise the offset rather than
            // treating it as ambiguous wall time.
            DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc),
            r.LineCount,
            businessCalendar.IanaZoneId(),
            stores.TryGetValue(r.StoreId, out var st) ? st : string.Empty)).ToList();

        return new PagedResult<SupplierReturnSummaryDto>(items, total, page, size);
    }
}
