/*
 * Lists one page of the tenant's stock transfers as summary rows. The handler resolves the
 * business calendar first, because that calendar both turns the requested dates into UTC bounds
 * and supplies the zone id attached to each row. It builds one filtered query and runs it twice:
 * once to count every match, then again to read one ordered page. Two more queries look up the
 * store and branch names that page refers to, and the results are merged into DTOs in memory.
 */
using Alnerio.Domain.Inventory.Aggregates;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// Lists stock transfers of the current tenant, newest first, with
/// date-range / store / item filters. The date range is taken in the business
/// calendar resolved via <see cref="IBusinessCalendarProvider"/> and applied to
/// <c>CreatedAt</c>. Branch and store names are resolved only for the rows on
/// the page. <see cref="StockTransferSummaryDto.CarryingCost"/> is only
/// populated when the caller also holds <c>reports:view</c>.
/// </summary>
public sealed class ListStockTransfersQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendar)
    : IRequestHandler<ListStockTransfersQuery, PagedResult<StockTransferSummaryDto>>
{
    public async Task<PagedResult<StockTransferSummaryDto>> Handle(ListStockTransfersQuery request, CancellationToken ct)
    {
        var cal = await calendar.GetAsync(ct);
        // Either bound may be null, and that side of the range is then left open; the upper bound
        // is exclusive.
        var (from, toExclusive) = cal.RangeUtc(request.From, request.To);
        // A page number below 1 becomes 1. For example, page 0 is read as page 1.
        var page = Math.Max(1, request.Page);
        // A requested size of 0 becomes 1, and 500 becomes 200.
        var size = Math.Clamp(request.PageSize, 1, 200);
        var showCost = tenant.HasPermission("reports:view");

        var query = db.StockTransfers.AsNoTracking()
            .Where(t => t.TenantId == tenant.TenantId);

        if (from is not null) query = query.Where(t => t.CreatedAt >= from);
        if (toExclusive is not null) query = query.Where(t => t.CreatedAt < toExclusive);
        if (request.StoreId is { } storeId)
            query = query.Where(t => t.SourceStoreId == storeId || t.DestinationStoreId == storeId);
        if (request.InventoryItemId is { } itemId)
            query = query.Where(t => t.Lines.Any(l => l.InventoryItemId == itemId));

        // The count runs before ordering and paging, so the total covers all matching rows, not
        // just this page.
        var total = await query.CountAsync(ct);

        var rows = await query
            .OrderByDescending(t => t.CreatedAt)
            .ThenByDescending(t => t.Number)
            .Skip((page - 1) * size)
            .Take(size)
            .Select(t => new
            {
                t.Id,
                t.Number,
                t.CreatedAt,
                t.SourceBranchId,
                t.SourceStoreId,
                t.DestinationBranchId,
                t.DestinationStoreId,
                LineCount = t.Lines.Count,
                t.CarryingCost
            })
            .ToListAsync(ct);

        // An empty page gives an empty id list, so the lookup returns no stores.
        var storeIds = rows.SelectMany(r => new[] { r.SourceStoreId, r.DestinationStoreId }).Distinct().ToList();
        var stores = await db.Stores.AsNoTracking()
            .Where(s => storeIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var branchIds = rows.SelectMany(r => new[] { r.SourceBranchId, r.DestinationBranchId }).Distinct().ToList();
        var branches = await db.Branches.AsNoTracking()
            .Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var zone = cal.IanaZoneId();
        var items = rows.Select(r => new StockTransferSummaryDto(
            r.Id,
            r.Number,
            DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc),
            zone,
            branches.GetValueOrDefault(r.SourceBranchId, ""),
            stores.GetValueOrDefault(r.SourceStoreId, ""),
            branches.GetValueOrDefault(r.DestinationBranchId, ""),
            stores.GetValueOrDefault(r.DestinationStoreId, ""),
            r.LineCount,
            showCost ? r.CarryingCost : null)).ToList();

        // The clamped page and size are echoed back, not the requested ones.
        return new PagedResult<StockTransferSummaryDto>(items, total, page, size);
    }
}
