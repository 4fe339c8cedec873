/*
 * Builds a batch expiry report for the current tenant from batch stock rows that still have
 * remaining quantity, narrowed by optional branch, store and item ids. It then loads item and
 * store display data for those batches, gives each batch an expiry status relative to the tenant
 * calendar's today, and prices its remaining stock. The summary totals are computed before the
 * optional status filter, so they always describe every matched batch.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Handles the GetBatchExpiryReportQuery by fetching all active batch stocks
/// for the tenant, computing Days-to-Expiry in memory, and categorizing each
/// batch into Expired / Critical (≤7 days) / Warning (≤30 days) / Ok / NoExpiry.
/// </summary>
public class BatchExpiryReportQueryHandler : IRequestHandler<BatchExpiryReportQuery, BatchExpiryReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<BatchExpiryReportQueryHandler> _logger;

    public BatchExpiryReportQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<BatchExpiryReportQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<BatchExpiryReportDto> Handle(BatchExpiryReportQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Generating batch expiry report. BranchId={BranchId}, ItemId={ItemId}, StatusFilter={StatusFilter}",
            request.BranchId, request.ItemId, request.StatusFilter);

        // Only active batches (remaining quantity > 0) are reported on
        var query = _db.BatchStocks.AsNoTracking()
            .Where(bs => bs.TenantId == _tenant.TenantId && bs.RemainingQuantity > 0);

        // Each supplied id adds another Where, so the filters combine with AND; a null id leaves
        // that dimension unfiltered.
        if (request.BranchId.HasValue)
        {
            query = query.Where(bs => bs.BranchId == request.BranchId.Value);
        }

        if (request.StoreId.HasValue)
        {
            query = query.Where(bs => bs.StoreId == request.StoreId.Value);
        }

        if (request.ItemId.HasValue)
        {
            query = query.Where(bs => bs.InventoryItemId == request.ItemId.Value);
        }

        // The first key puts dated batches (key 0) ahead of undated ones (key 1), then sorts by
        // earliest expiry and creation time; later Select and Where calls keep this order.
        var batches = await query
            .OrderBy(bs => bs.ExpiryDate == null ? 1 : 0)
            .ThenBy(bs => bs.ExpiryDate)
            .ThenBy(bs => bs.CreatedAt)
            .ToListAsync(ct);

        // Returning here skips the item, store and calendar lookups when nothing matched, with a
        // summary of all zeros.
        if (batches.Count == 0)
        {
            return new BatchExpiryReportDto(
                new List<BatchExpiryItemDto>(),
                new BatchExpirySummaryDto(0, 0, 0, 0, 0, 0, 0m, 0m));
        }

        // Fetch inventory items for names/SKUs
        var itemIds = batches.Select(bs => bs.InventoryItemId).Distinct().ToList();
        // Items are keyed by Id for lookup per batch; batches whose item is not found still
        // appear, with empty names and a null SKU.
        var itemMap = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Fetch store names for display
        var storeNames = await Stores.StoreNames.ForAsync(
            _db,
            batches.Select(bs => bs.StoreId),
            ct);

        // Reference date: tenant-timezone "today".
        var calendar = await _calendar.GetAsync(ct);
        var today = calendar.Today();

        var items = batches.Select(bs =>
        {
            itemMap.TryGetValue(bs.InventoryItemId, out var item);

            string status;
            int? daysLeft = null;

            if (!bs.ExpiryDate.HasValue)
            {
                status = "NoExpiry";
            }
            else
            {
                // The thresholds below are inclusive: 0 or less is Expired, 7 is Critical, 8 and
                // 30 are Warning, and 31 is Ok.
                var daysUntil = BusinessCalendar.DaysUntil(bs.ExpiryDate.Value, today);
                daysLeft = daysUntil;

                status = daysUntil <= 0
                    ? "Expired"
                    : daysUntil <= 7
                        ? "Critical"
                        : daysUntil <= 30
                            ? "Warning"
                            : "Ok";
            }

            // Rounded to four decimals with midpoints away from zero, so 3 units at 0.33335 give
            // 1.00005, reported as 1.0001.
            var batchValue = Math.Round(bs.RemainingQuantity * bs.CostPerUnit, 4, MidpointRounding.AwayFromZero);

            return new BatchExpiryItemDto(
                bs.Id,
                bs.InventoryItemId,
                item?.NameAr ?? string.Empty,
                item?.NameEn ?? string.Empty,
                item?.SKU,
                bs.BatchNumber,
                bs.ExpiryDate,
                bs.RemainingQuantity,
                bs.CostPerUnit,
                batchValue,
                status,
                daysLeft,
                bs.StoreId,
                storeNames.GetValueOrDefault(bs.StoreId));
        }).ToList();

        // Counts and values come from the unfiltered list, so a StatusFilter changes the rows
        // returned but not the summary.
        var totalBatches = items.Count;
        var expiredCount = items.Count(i => i.ExpiryStatus == "Expired");
        var criticalCount = items.Count(i => i.ExpiryStatus == "Critical");
        var warningCount = items.Count(i => i.ExpiryStatus == "Warning");
        var okCount = items.Count(i => i.ExpiryStatus == "Ok");
        var noExpiryCount = items.Count(i => i.ExpiryStatus == "NoExpiry");
        var totalExpiredValue = items.Where(i => i.ExpiryStatus == "Expired").Sum(i => i.BatchValue);
        // At-risk value covers only Critical and Warning batches; expired value is reported
        // separately and Ok or NoExpiry batches add to neither.
        var atRiskValue = items.Where(i => i.ExpiryStatus == "Critical" || i.ExpiryStatus == "Warning").Sum(i => i.BatchValue);

        var summary = new BatchExpirySummaryDto(
            totalBatches,
            expiredCount,
            criticalCount,
            warningCount,
            okCount,
            noExpiryCount,
            totalExpiredValue,
            atRiskValue);

        var filteredItems = items;
        // Matching ignores case, so "expired" selects Expired rows; an unrecognised value returns
        // no rows but still the full summary.
        if (!string.IsNullOrWhiteSpace(request.StatusFilter))
        {
            filteredItems = items
                .Where(i => string.Equals(i.ExpiryStatus, request.StatusFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return new BatchExpiryReportDto(filteredItems, summary);
    }
}
