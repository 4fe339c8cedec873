using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

// The request record (inventory:view, Inventory feature) is declared in ListBatchStocksQuery.cs.

// Tenant-visible rows across branches → explicit filter (not AsNoTracking-as-isolation).
public class ListBatchStocksQueryHandler : IRequestHandler<ListBatchStocksQuery, PagedResult<BatchStockDetailDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<ListBatchStocksQueryHandler> _logger;

    public ListBatchStocksQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<ListBatchStocksQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<PagedResult<BatchStockDetailDto>> Handle(ListBatchStocksQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing batch stocks, page {Page}", request.Page);

        // The tenant filter is applied here explicitly and every other filter narrows it.
        // AsNoTracking only keeps the read out of the change tracker.
        var q = _db.BatchStocks.AsNoTracking().Where(b => b.TenantId == _tenant.TenantId);
        if (request.BranchId.HasValue)
            q = q.Where(b => b.BranchId == request.BranchId.Value);
        if (request.StoreId.HasValue)
            q = q.Where(b => b.StoreId == request.StoreId.Value);
        if (request.ItemId.HasValue)
            q = q.Where(b => b.InventoryItemId == request.ItemId.Value);
        if (request.ActiveOnly)
            q = q.Where(b => b.RemainingQuantity > 0);
        if (request.ExpiringBefore.HasValue)
        {
            // Date → UTC instant via the same midnight convention the
            // DTO uses for presentation. Exclusive bound: "expiring by
            // the 30th" includes the whole 30th.
            var cutoffExclusive = DateTime.SpecifyKind(
                request.ExpiringBefore.Value.AddDays(1).ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
            // Rows exactly at cutoffExclusive, midnight of the following day, fall outside.
            q = q.Where(b => b.ExpiryDate != null && b.ExpiryDate < cutoffExclusive);
        }

        // One business-calendar "today" feeds both the eligibility filter and
        // the displayed status, so the two can't disagree by a day. The bound
        // is tomorrow's midnight, not DateTime.UtcNow: a batch expiring today
        // is no longer usable.
        var calendar = await _calendar.GetAsync(ct);
        var today = calendar.Today();
        if (request.UsableOnly)
        {
            // If today is the 5th, the bound is midnight UTC starting the 6th, so a batch expiring
            // on the 5th is excluded.
            var tomorrow = DateTime.SpecifyKind(today.AddDays(1).ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
            q = q.Where(b => b.RemainingQuantity > 0
                          && b.ExpiryDate != null && b.ExpiryDate >= tomorrow);
        }

        // Count before the item lookup so a missing item row can't shrink
        // the row total.
        var pageSize = Math.Min(request.PageSize, 500);
        // The total is computed over every filter but before paging. A requested PageSize of 1000
        // is capped to 500, and the result reports 500, not the requested size.
        var total = await q.CountAsync(ct);

        var page = await q
            // Undated batches sort last.
            .OrderBy(b => b.ExpiryDate == null ? DateTime.MaxValue : b.ExpiryDate)
            .ThenBy(b => b.CreatedAt)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Distinct keeps the IN list short when many batches share an item. An empty page yields
        // an empty lookup.
        var itemIds = page.Select(b => b.InventoryItemId).Distinct().ToList();
        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Store names for the page, resolved in one lookup.
        var storeNames = await StoreNames.ForAsync(_db, page.Select(b => b.StoreId), ct);

        var dtos = page.Select(b =>
        {
            // A batch whose item row is absent is still returned, with empty name and SKU strings
            // rather than dropped, so the page length matches the count.
            items.TryGetValue(b.InventoryItemId, out var item);
            string? status = null;
            if (b.ExpiryDate is { } expiry)
            {
                var days = BusinessCalendar.DaysUntil(expiry, today);
                // Status counts business days from the same today as the usable filter. Expiry
                // today or earlier is Expired, 1 to 30 days is ExpiringSoon, and beyond that is
                // Ok. For example, 10 days out gives ExpiringSoon. An undated batch keeps a null
                // status.
                status = days <= 0 ? "Expired" : days <= 30 ? "ExpiringSoon" : "Ok";
            }
            return new BatchStockDetailDto(
                b.Id, b.InventoryItemId,
                item?.NameAr ?? string.Empty, item?.NameEn ?? string.Empty, item?.SKU ?? string.Empty,
                b.BranchId, b.BatchNumber, b.ExpiryDate,
                b.InitialQuantity, b.RemainingQuantity, b.CostPerUnit, b.CreatedAt, status,
                b.StoreId, storeNames.GetValueOrDefault(b.StoreId));
        }).ToList();

        return new PagedResult<BatchStockDetailDto>(dtos, total, request.Page, pageSize);
    }
}
