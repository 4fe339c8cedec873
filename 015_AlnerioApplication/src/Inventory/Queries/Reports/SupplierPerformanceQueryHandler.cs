/*
 * Builds a per-supplier purchase order performance report for the current tenant over a clamped
 * lookback window. Handle first loads the tenant's orders created since the cutoff, then loads
 * their lines and the matching suppliers in two further queries. Orders are grouped by supplier
 * into items with counts, order value, completion rate, lead time and line receipt counts, sorted
 * by value. Report-wide totals are then derived from those items rather than from the raw orders.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// Handles <see cref="SupplierPerformanceQuery"/> by analyzing PO data
/// grouped by supplier for a lookback period.
/// </summary>
public class SupplierPerformanceQueryHandler
    : Alnerio.Mediation.IRequestHandler<SupplierPerformanceQuery, SupplierPerformanceReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<SupplierPerformanceQueryHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the SupplierPerformanceQueryHandler class.
    /// </summary>
    /// <param name="tenant">Tenant context service.</param>
    /// <param name="db">Tenant database context.</param>
    /// <param name="logger">Logger instance.</param>
    public SupplierPerformanceQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<SupplierPerformanceQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SupplierPerformanceReportDto> Handle(
        SupplierPerformanceQuery request, CancellationToken ct)
    {
        // Lookback period is limited to between 30 and 365 days
        var days = Math.Clamp(request.Days, 30, 365);
        _logger.LogInformation(
            "Generating supplier performance report. Days={Days}", days);

        // The window counts back from the current UTC time, so a request for 10 days is clamped to
        // 30 and covers the last 30 days.
        var cutoffDate = DateTime.UtcNow.AddDays(-days);

        // Query POs within the lookback window
        var pos = await _db.PurchaseOrders
            .AsNoTracking()
            .Where(po => po.TenantId == _tenant.TenantId
                      && po.CreatedAt >= cutoffDate)
            .ToListAsync(ct);

        // With no orders, the later queries are skipped and a report with no items and zero totals
        // is returned, still carrying the clamped day count.
        if (pos.Count == 0)
        {
            return new SupplierPerformanceReportDto(
                new List<SupplierPerformanceItemDto>(), 0, 0, 0, days);
        }

        // These identifiers feed a single Contains filter, so all lines for the window are fetched
        // in one query rather than one per order.
        var poIds = pos.Select(po => po.Id).ToList();

        // Get all lines for these POs
        var lines = await _db.PurchaseOrderLines
            .AsNoTracking()
            .Where(l => poIds.Contains(l.PurchaseOrderId))
            .ToListAsync(ct);

        // Get supplier names
        var supplierIds = pos.Select(po => po.SupplierId).Distinct().ToList();
        // Suppliers are keyed by Id, and an order whose supplier is not found here still gets an
        // item, just with empty names.
        var supplierMap = await _db.Suppliers
            .AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        // Build lookup for lines by PO
        var linesByPo = lines.ToLookup(l => l.PurchaseOrderId);

        // Group by supplier and compute metrics
        var groups = pos.GroupBy(po => po.SupplierId);

        var items = groups.Select(group =>
        {
            var supplierId = group.Key;
            var supplierPos = group.ToList();

            var totalOrders = supplierPos.Count;
            // Only "Received" and "Closed" count as completed and only "Cancelled" as cancelled,
            // so orders in any other status add only to the total.
            var completedOrders = supplierPos.Count(po => po.Status is "Received" or "Closed");
            var cancelledOrders = supplierPos.Count(po => po.Status == "Cancelled");

            var supplierLines = supplierPos.SelectMany(po => linesByPo[po.Id]).ToList();
            // Value sums ordered quantity times unit cost across every line, including lines on
            // cancelled orders.
            var totalOrderValue = supplierLines.Sum(l => l.QuantityOrdered * l.UnitCost);

            // Every group has at least one order, so the rate is always computed; 3 completed out
            // of 4 gives 75.00.
            var completionRate = totalOrders > 0
                ? Math.Round((decimal)completedOrders / totalOrders * 100, 2, MidpointRounding.AwayFromZero)
                : 0m;

            // Average lead time for received/closed POs
            var completedPosWithDates = supplierPos
                .Where(po => po.Status is "Received" or "Closed" && po.ModifiedAt.HasValue)
                .ToList();
            // ModifiedAt stands in for the completion time, so an order dated the 1st and last
            // modified at noon on the 8th contributes 7.5 days.
            var avgLeadTimeDays = completedPosWithDates.Count > 0
                ? Math.Round((decimal)completedPosWithDates.Average(
                    po => (po.ModifiedAt!.Value - po.OrderDate).TotalDays), 1, MidpointRounding.AwayFromZero)
                : 0m;

            var totalLineCount = supplierLines.Count;
            // A line counts as received once any quantity has arrived, so partial receipts are
            // included.
            var receivedLineCount = supplierLines.Count(l => l.QuantityReceived > 0);

            var nameAr = string.Empty;
            var nameEn = string.Empty;
            if (supplierMap.TryGetValue(supplierId, out var supplier))
            {
                nameAr = supplier.NameAr;
                nameEn = supplier.NameEn;
            }

            return new SupplierPerformanceItemDto(
                supplierId,
                nameAr,
                nameEn,
                totalOrders,
                completedOrders,
                cancelledOrders,
                totalOrderValue,
                completionRate,
                avgLeadTimeDays,
                totalLineCount,
                receivedLineCount);
        })
        .OrderByDescending(i => i.TotalOrderValue)
        .ToList();

        // Overall metrics
        var totalSuppliers = items.Count;
        var overallTotalOrders = items.Sum(i => i.TotalOrders);
        var overallCompletedOrders = items.Sum(i => i.CompletedOrders);
        // The overall rate is weighted by order count: suppliers with 1 of 2 and 9 of 10 completed
        // give 10 of 12, or 83.33, not the 70 a mean of rates would give.
        var overallCompletionRate = overallTotalOrders > 0
            ? Math.Round((decimal)overallCompletedOrders / overallTotalOrders * 100, 2, MidpointRounding.AwayFromZero)
            : 0m;

        // Suppliers with a zero average, including those with no completed orders, are left out,
        // and the remaining already-rounded averages are combined without weighting by order
        // count.
        var ordersWithLeadTime = items.Where(i => i.AvgLeadTimeDays > 0).ToList();
        var avgLeadTime = ordersWithLeadTime.Count > 0
            ? Math.Round(ordersWithLeadTime.Average(i => i.AvgLeadTimeDays), 1, MidpointRounding.AwayFromZero)
            : 0m;

        return new SupplierPerformanceReportDto(
            items,
            totalSuppliers,
            overallCompletionRate,
            avgLeadTime,
            days);
    }
}
