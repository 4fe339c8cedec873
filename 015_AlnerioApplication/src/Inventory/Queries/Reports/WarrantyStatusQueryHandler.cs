/*
 * Builds a paged warranty report over the current tenant's serial numbers, optionally narrowed by
 * item and store. The handler loads all matching serials, newest first, then looks up their item
 * names, store names and the business calendar's current date. Each serial is classified in memory
 * as NoWarranty, Expired, ExpiringSoon or Active. Summary counts cover every loaded serial, while
 * the optional warranty filter and paging shape only the returned rows and the total count.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class WarrantyStatusQueryHandler : IRequestHandler<WarrantyStatusQuery, WarrantyStatusReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly Application.Common.Time.IBusinessCalendarProvider _calendar;
    private readonly ILogger<WarrantyStatusQueryHandler> _logger;

    public WarrantyStatusQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        Application.Common.Time.IBusinessCalendarProvider calendar,
        ILogger<WarrantyStatusQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<WarrantyStatusReportDto> Handle(WarrantyStatusQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Generating warranty status report. ItemId={ItemId}, WarrantyFilter={WarrantyFilter}", request.ItemId, request.WarrantyFilter);

        // The tenant condition is always applied, so item and store filters only narrow rows
        // inside the caller's tenant.
        var query = _db.SerialNumbers
            .AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId);

        if (request.ItemId.HasValue)
        {
            query = query.Where(s => s.InventoryItemId == request.ItemId.Value);
        }

        if (request.StoreId.HasValue)
        {
            query = query.Where(s => s.StoreId == request.StoreId.Value);
        }

        // The whole filtered set is loaded because warranty status is derived in memory; this
        // newest-first order carries through to the paged rows.
        var serialNumbers = await query
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

        // With no serials, the lookups are skipped and a zeroed summary is returned with the
        // requested page values echoed back.
        if (serialNumbers.Count == 0)
        {
            return new WarrantyStatusReportDto(
                new List<WarrantyItemDto>(),
                new WarrantySummaryDto(0, 0, 0, 0, 0, 0),
                0,
                request.Page,
                request.PageSize);
        }

        // Get item names
        var itemIds = serialNumbers.Select(s => s.InventoryItemId).Distinct().ToList();
        var itemMap = await _db.InventoryItems
            .AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        var storeNames = await Stores.StoreNames.ForAsync(_db, serialNumbers.Select(s => s.StoreId), ct);
        var businessCalendar = await _calendar.GetAsync(ct);
        var today = businessCalendar.Today();

        var items = serialNumbers.Select(s =>
        {
            // A serial whose item is not found still gets a row, with empty Arabic and English
            // names.
            itemMap.TryGetValue(s.InventoryItemId, out var item);

            string warrantyStatus;
            int? daysUntilExpiry = null;

            if (!s.WarrantyExpiryDate.HasValue)
            {
                warrantyStatus = "NoWarranty";
            }
            else
            {
                // Days are counted between calendar dates, so time of day does not matter. Expiry
                // on today's date gives 0 and counts as Expired, 30 days ahead is ExpiringSoon,
                // and 31 is Active.
                var daysUntil = businessCalendar.DateOf(s.WarrantyExpiryDate.Value).DayNumber - today.DayNumber;
                daysUntilExpiry = daysUntil;

                if (daysUntil <= 0)
                    warrantyStatus = "Expired";
                else if (daysUntil <= 30)
                    warrantyStatus = "ExpiringSoon";
                else
                    warrantyStatus = "Active";
            }

            return new WarrantyItemDto(
                s.Id,
                s.InventoryItemId,
                item?.NameAr ?? string.Empty,
                item?.NameEn ?? string.Empty,
                s.SerialNumber,
                s.Status,
                s.WarrantyExpiryDate,
                warrantyStatus,
                daysUntilExpiry,
                s.BranchId,
                s.StoreId,
                storeNames.GetValueOrDefault(s.StoreId));
        }).ToList();

        // Counts are taken before the warranty filter and paging, so they describe every loaded
        // serial; the last one counts rows whose serial status is Available.
        var summary = new WarrantySummaryDto(
            items.Count,
            items.Count(i => i.WarrantyStatus == "Active"),
            items.Count(i => i.WarrantyStatus == "ExpiringSoon"),
            items.Count(i => i.WarrantyStatus == "Expired"),
            items.Count(i => i.WarrantyStatus == "NoWarranty"),
            items.Count(i => i.Status == "Available"));

        // Apply warranty filter for pagination
        var filteredItems = items;
        // Matching ignores case, so "expired" selects Expired rows; a value matching no status
        // leaves an empty page and a total count of 0.
        if (!string.IsNullOrWhiteSpace(request.WarrantyFilter))
        {
            filteredItems = items.Where(i => string.Equals(i.WarrantyStatus, request.WarrantyFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var totalCount = filteredItems.Count;
        // Page is 1-based: Page 3 with PageSize 20 skips 40 rows and takes up to 20.
        var pagedItems = filteredItems
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToList();

        return new WarrantyStatusReportDto(pagedItems, summary, totalCount, request.Page, request.PageSize);
    }
}
