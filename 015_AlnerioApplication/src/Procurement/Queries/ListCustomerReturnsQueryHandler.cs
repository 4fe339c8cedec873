/*
 * Returns one page of the current tenant's customer returns, newest first, with display names
 * attached. The query is narrowed by the optional status, branch and ticket filters, counted, and
 * then paged. Names for the page's order lines, tickets, inventory items, stores and refund
 * methods are then fetched in batches, one per kind. Each batch is keyed by the IDs found on the
 * page, and the names are joined to the returns in memory when the DTOs are built.
 */
using FluentValidation;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Queries;

public class ListCustomerReturnsQueryHandler : IRequestHandler<ListCustomerReturnsQuery, PagedResult<CustomerReturnDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListCustomerReturnsQueryHandler> _logger;

    public ListCustomerReturnsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListCustomerReturnsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<CustomerReturnDto>> Handle(ListCustomerReturnsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing customer returns for tenant {TenantId}", _tenant.TenantId);

        // The tenant filter is applied first, so every later filter and the total count stay
        // within the current tenant. No tracking is needed because the entities are only read.
        IQueryable<CustomerReturn> query = _db.CustomerReturns.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId);

        // A null, empty or whitespace status adds no status filter.
        if (!string.IsNullOrWhiteSpace(request.Status))
            query = query.Where(r => r.Status == request.Status);

        if (request.BranchId.HasValue)
            query = query.Where(r => r.BranchId == request.BranchId.Value);

        if (request.TicketId.HasValue)
            query = query.Where(r => r.TicketId == request.TicketId.Value);

        // The count runs before Skip and Take, so the total covers every matching row and not just
        // this page.
        var total = await query.CountAsync(ct);

        // The page size is capped at 500, and the page number is 1-based. For example, Page 3 with
        // PageSize 50 skips 100 rows, and a requested size of 800 becomes 500.
        var pageSize = Math.Min(request.PageSize, 500);
        var skip = (request.Page - 1) * pageSize;

        var data = await query
            .OrderByDescending(r => r.CreatedAt)
            .Skip(skip)
            .Take(pageSize)
            .ToListAsync(ct);

        // Batch-load contextual lookups to avoid cascading N+1.
        var ticketIds = data.Select(r => r.TicketId).Distinct().ToList();
        var itemIds = data.Select(r => r.InventoryItemId).Distinct().ToList();
        var lineIds = data.Select(r => r.OrderLineId).Distinct().ToList();
        var storeIds = data.Select(r => r.StoreId).Distinct().ToList();

        // Each lookup is skipped when its ID list is empty, which gives an empty dictionary
        // without a database call. Otherwise, Contains turns the ID list into a single IN filter.
        var productNames = lineIds.Count > 0
            ? await _db.OrderLines.AsNoTracking()
                .Where(l => lineIds.Contains(l.Id))
                .Select(l => new { l.Id, l.ProductNameAr, l.ProductNameEn, l.UnitCode })
                .ToDictionaryAsync(
                    t => t.Id,
                    t => (t.ProductNameAr, t.ProductNameEn, t.UnitCode),
                    ct)
            : [];

        var ticketNumbers = ticketIds.Count > 0
            ? await _db.Tickets.AsNoTracking()
                .Where(t => ticketIds.Contains(t.Id))
                .Select(t => new { t.Id, t.TicketNumber, t.DisplayNumber })
                .ToDictionaryAsync(
                    t => t.Id,
                    t => (t.TicketNumber, t.DisplayNumber),
                    ct)
            : [];

        var itemNames = itemIds.Count > 0
            ? await _db.InventoryItems.AsNoTracking()
                .Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.NameAr, i.NameEn })
                .ToDictionaryAsync(
                    t => t.Id,
                    t => (t.NameAr, t.NameEn),
                    ct)
            : [];

        var storeNames = storeIds.Count > 0
            ? await _db.Stores.AsNoTracking()
                .Where(s => storeIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct)
            : [];

        // Every row's refund method is passed, including null ones. The result is read below only
        // for rows whose method is not null.
        var refundNames = await ReturnCashRefund.MethodNamesAsync(
            _db,
            data.Select(r => r.RefundMethod),
            ct);

        var dtos = data.Select(r =>
        {
            // When an ID has no match, TryGetValue leaves a default tuple, so the matching names
            // in the DTO come out null.
            productNames.TryGetValue(r.OrderLineId, out var pn);
            ticketNumbers.TryGetValue(r.TicketId, out var tn);
            itemNames.TryGetValue(r.InventoryItemId, out var itn);

            // Missing lookups fall back in fixed ways. A null display number becomes an empty
            // string, and a missing store name also becomes an empty string. A missing or null
            // unit code becomes "EA", and refund method names stay null when the method is null or
            // unknown.
            return new CustomerReturnDto(
                r.Id, r.TicketId, tn.TicketNumber, tn.DisplayNumber ?? string.Empty,
                r.OrderLineId, r.InventoryItemId, itn.NameAr, itn.NameEn, r.BranchId, r.QuantityReturned,
                r.ReasonCode, r.Notes, r.Status, r.IsRestockable, r.OriginalSerialNumber,
                r.OriginalBatchNumber, r.CreatedAt, r.ProcessedAt,
                r.RefundMethod, r.RefundAmount, r.RmaRequestId,
                ProductNameAr: pn.ProductNameAr, ProductNameEn: pn.ProductNameEn, r.StoreId,
                StoreName: storeNames.GetValueOrDefault(r.StoreId) ?? string.Empty,
                RefundMethodNameAr: r.RefundMethod is not null && refundNames.TryGetValue(r.RefundMethod, out var refundNamesValue) ? refundNamesValue.Ar : null,
                RefundMethodNameEn: r.RefundMethod is not null && refundNames.TryGetValue(r.RefundMethod, out var refundNamesValue2) ? refundNamesValue2.En : null,
                pn.UnitCode ?? "EA");
        }).ToList();

        // The capped page size is returned, not the requested one, so callers see the size that
        // was actually used.
        return new PagedResult<CustomerReturnDto>(dtos, total, request.Page, pageSize);
    }
}
