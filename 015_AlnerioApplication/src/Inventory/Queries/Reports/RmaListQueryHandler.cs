/*
 * Returns one page of the current tenant's RMA requests, newest first, optionally narrowed by
 * status and inventory item. Handle builds the filtered query, counts every match before paging,
 * and then loads the requested page. A second query looks up only the inventory items that page
 * refers to, and their Arabic and English names are merged into each RmaRequestDto.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class RmaListQueryHandler : IRequestHandler<RmaListQuery, PagedResult<RmaRequestDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<RmaListQueryHandler> _logger;

    public RmaListQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<RmaListQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<RmaRequestDto>> Handle(RmaListQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing RMA requests. Status={Status}, ItemId={ItemId}", request.Status, request.ItemId);

        // The tenant filter is always applied; the optional status and item filters only narrow it
        // further.
        var query = _db.RmaRequests.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId);

        if (!string.IsNullOrWhiteSpace(request.Status))
            query = query.Where(r => r.Status == request.Status);

        if (request.ItemId.HasValue)
            query = query.Where(r => r.InventoryItemId == request.ItemId.Value);

        // Counted before Skip/Take so the total covers all matching rows, not just this page.
        var totalCount = await query.CountAsync(ct);

        var items = await query
            .OrderByDescending(r => r.CreatedAt)
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToListAsync(ct);

        // A page past the end returns an empty list but still reports the full total count.
        if (items.Count == 0)
            return new PagedResult<RmaRequestDto>([], totalCount, request.Page, request.PageSize);

        // Distinct IDs let the item names be fetched in one query, with one row per item rather
        // than one per request.
        var itemIds = items.Select(r => r.InventoryItemId).Distinct().ToList();
        var itemMap = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        return new PagedResult<RmaRequestDto>(
            items.Select(r =>
            {
                // A request whose item is not found still appears in the result, with empty
                // strings for both names.
                itemMap.TryGetValue(r.InventoryItemId, out var item);
                return new RmaRequestDto(
                    r.Id, r.RmaNumber, r.SerialNumberRecordId, r.InventoryItemId,
                    item?.NameAr ?? string.Empty, item?.NameEn ?? string.Empty,
                    r.SerialNumber, r.DefectDescription,
                    r.Status, r.RepairNotes, r.Resolution,
                    r.CustomerReturnId, r.CreatedByUserId,
                    r.CreatedAt, r.ApprovedAt, r.CompletedAt, r.StoreId);
            }).ToList(),
            totalCount, request.Page, request.PageSize);
    }
}
