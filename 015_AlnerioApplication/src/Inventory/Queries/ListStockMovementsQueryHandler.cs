/*
 * Returns one page of a tenant's stock movements, newest first, optionally narrowed by item,
 * branch, store, type and a date range read through the tenant's business calendar. The filtered
 * query is counted before paging, so the total covers every match and not just the page. After the
 * page is loaded, item, unit, store and user names for only those rows are fetched in batches into
 * lookups and merged into the DTOs.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

public class ListStockMovementsQueryHandler : IRequestHandler<ListStockMovementsQuery, PagedResult<StockMovementDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<ListStockMovementsQueryHandler> _logger;

    public ListStockMovementsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<ListStockMovementsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<PagedResult<StockMovementDto>> Handle(ListStockMovementsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing stock movements, page {Page}", request.Page);

        // The tenant filter comes first, and each later Where narrows it further. Rows are only
        // projected into DTOs, so change tracking is turned off.
        var query = _db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == _tenant.TenantId);

        if (request.InventoryItemId is not null)
        {
            query = query.Where(m => m.InventoryItemId == request.InventoryItemId.Value);
        }

        if (request.BranchId is not null)
        {
            query = query.Where(m => m.BranchId == request.BranchId.Value);
        }

        if (request.StoreId is not null)
        {
            query = query.Where(m => m.StoreId == request.StoreId.Value);
        }

        // A null, empty or whitespace type skips the filter; any other value must match exactly.
        if (!string.IsNullOrWhiteSpace(request.Type))
        {
            query = query.Where(m => m.Type == request.Type);
        }

        // Date filter on CreatedAt (the movement's UTC timestamp)
        // resolved against the tenant's business timezone.
        if (request.FromDate.HasValue || request.ToDate.HasValue)
        {
            // The calendar is loaded only when at least one date bound is supplied.
            var calendar = await _calendar.GetAsync(ct);
            var (from, to) = calendar.RangeUtc(request.FromDate, request.ToDate);
            if (from.HasValue)
            {
                query = query.Where(m => m.CreatedAt >= from.Value);
            }

            if (to.HasValue)
            {
                // The lower bound is inclusive and the upper bound exclusive, so a movement
                // stamped exactly at `to` is left out.
                query = query.Where(m => m.CreatedAt < to.Value);
            }
        }

        // Only the upper size is capped: a request for 1000 becomes 500, while smaller values pass
        // through unchanged.
        var pageSize = Math.Min(request.PageSize, 500);
        // The count runs before Skip and Take, so it reflects all filtered rows.
        var totalCount = await query.CountAsync(ct);

        // Pages are 1-based. For example, page 3 with size 50 skips 100 rows and takes the next
        // 50, ordered by CreatedAt descending.
        var movements = await query
            .OrderByDescending(m => m.CreatedAt)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Batch-load names to avoid N+1
        var itemIds = movements.Select(m => m.InventoryItemId).Distinct().ToList();
        var itemMap = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        var uomIds = movements.Select(m => m.UomId).Distinct().ToList();
        var uomMap = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);

        // StoreNames builds the store-name lookup from this page's store ids. It is read below
        // with GetValueOrDefault.
        var storeNames = await StoreNames.ForAsync(
            _db,
            movements.Select(m => m.StoreId),
            ct);

        var userIds = movements.Select(m => m.CreatedByUserId).Distinct().ToList();
        var userNames = await _db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var items = movements.Select(m =>
        {
            // An item or unit with no match gives an empty name. A missing user or store gives the
            // dictionary's default value instead.
            uomMap.TryGetValue(m.UomId, out var uom);
            itemMap.TryGetValue(m.InventoryItemId, out var item);
            return new StockMovementDto(
                m.Id,
                m.InventoryItemId,
                item?.NameAr ?? string.Empty,
                m.BranchId,
                m.Type,
                m.Quantity,
                uom?.Name ?? string.Empty,
                m.QuantityInBaseUnit,
                m.CostPerUnit,
                m.Reason,
                m.CreatedByUserId,
                m.CreatedAt,
                m.BatchNumber,
                m.ExpiryDate,
                userNames.GetValueOrDefault(m.CreatedByUserId),
                m.StoreId,
                storeNames.GetValueOrDefault(m.StoreId));
        }).ToList();

        // The returned page size is the capped value, while the page number is passed back as
        // requested.
        return new PagedResult<StockMovementDto>(items, totalCount, request.Page, pageSize);
    }
}
