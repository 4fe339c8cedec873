/*
 * Answers a paged inventory item listing for the current tenant. It starts from an untracked item
 * query limited to the tenant and narrows it with each optional filter the request sets. It then
 * counts the matches and fetches one page ordered by Arabic name, then id, mapping each entity to
 * a DTO. The total and the page come from the same filtered query.
 */
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Domain.Inventory.Aggregates;

namespace Alnerio.Application.Inventory.Queries;

public class ListInventoryItemsQueryHandler : IRequestHandler<ListInventoryItemsQuery, PagedResult<InventoryItemDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListInventoryItemsQueryHandler> _logger;

    public ListInventoryItemsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ListInventoryItemsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<InventoryItemDto>> Handle(ListInventoryItemsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing inventory items, page {Page}, search {Search}", request.Page, request.Search);

        var query = _db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId);

        if (request.CategoryId.HasValue)
            query = query.Where(i => i.CategoryId == request.CategoryId.Value);

        if (request.ActiveOnly)
            query = query.Where(i => i.IsActive);

        if (request.Ids is { Count: > 0 })
        {
            // Duplicate ids are dropped before the cap, so at most 500 distinct ids reach the
            // filter; any ids past the first 500 are ignored.
            var ids = request.Ids.Distinct().Take(500).ToList();
            query = query.Where(i => ids.Contains(i.Id));
        }

        if (request.BaseUomId.HasValue)
            query = query.Where(i => i.BaseUomId == request.BaseUomId.Value);

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var term = request.Search.Trim();
            var lowerTerm = term.ToLowerInvariant();
            // NameAr is matched against the trimmed term as typed, while NameEn, SKU and Barcode
            // are lowercased on both sides; a null SKU or Barcode just fails that branch.
            query = query.Where(i =>
                i.NameAr.Contains(term) ||
                i.NameEn.ToLower().Contains(lowerTerm) ||
                (i.SKU != null && i.SKU.ToLower().Contains(lowerTerm)) ||
                (i.Barcode != null && i.Barcode.ToLower().Contains(lowerTerm)));
        }

        // Caps the page size at 500, and the capped value, not the requested one, is returned.
        // Example: PageSize 1000 and Page 3 skip 1000 rows and take 500.
        var safePageSize = Math.Min(request.PageSize, 500);
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderBy(i => i.NameAr)
            .ThenBy(i => i.Id)
            .Skip((request.Page - 1) * safePageSize)
            .Take(safePageSize)
            .ToListAsync(ct);

        return new PagedResult<InventoryItemDto>(
            items.Select(i => new InventoryItemDto(
                i.Id, i.SKU ?? string.Empty, i.NameAr, i.NameEn, i.Description,
                i.CategoryId, i.TrackingMode, i.ItemType,
                i.BaseUomId, i.Barcode, i.AllowNegativeStock,
                i.IsActive, i.CostingMethod, i.WarrantyPeriodMonths
            )).ToList(),
            total, request.Page, safePageSize);
    }
}
