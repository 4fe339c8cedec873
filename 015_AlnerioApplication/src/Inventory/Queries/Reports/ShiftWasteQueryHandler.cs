/*
 * Builds a waste report for one shift or a range of business dates. It first settles the time
 * window and branch, then loads waste stock movements in that window and groups them in memory by
 * item and by reason code. It then looks up item names and sets total waste cost against the
 * revenue of closed tickets in the same window and branch. All database reads are filtered by the
 * current tenant and use no tracking.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class ShiftWasteQueryHandler : IRequestHandler<ShiftWasteQuery, ShiftWasteReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<ShiftWasteQueryHandler> _logger;

    public ShiftWasteQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<ShiftWasteQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    /// <summary>
    /// When a shift is given, its open and close times and its branch replace the request's dates
    /// and BranchId.
    /// </summary>
    public async Task<ShiftWasteReportDto> Handle(ShiftWasteQuery request, CancellationToken ct)
    {
        DateTime periodStart;
        DateTime periodEnd;
        Guid? shiftId = request.ShiftId;
        Guid? branchId = request.BranchId;

        if (shiftId.HasValue)
        {
            var shift = await _db.Shifts.AsNoTracking()
                .Where(s => s.TenantId == _tenant.TenantId && s.Id == shiftId.Value)
                .Select(s => new { s.OpenedAt, s.ClosedAt, s.BranchId })
                .FirstOrDefaultAsync(ct);

            // A shift id that does not match a shift of this tenant is an error, not an empty
            // report.
            if (shift == null)
            {
                throw new NotFoundException("Shift", shiftId.Value);
            }

            periodStart = shift.OpenedAt;
            // An open shift has no ClosedAt, so its window runs up to the current UTC time.
            periodEnd = shift.ClosedAt ?? DateTime.UtcNow;
            branchId = shift.BranchId;
        }
        else
        {
            var calendar = await _calendar.GetAsync(ct);
            var today = calendar.Today();
            // A missing FromDate or ToDate falls back to the calendar's today, so an empty request
            // reports on today alone.
            var from = request.FromDate ?? today;
            var to = request.ToDate ?? today;
            (periodStart, periodEnd) = calendar.RangeUtc(from, to);
        }

        _logger.LogInformation(
            "Generating shift waste report. ShiftId={ShiftId}, Period={Start}..{End}, BranchId={BranchId}",
            shiftId, periodStart, periodEnd, branchId);

        // Keeps only movements of type "Waste" and leaves out those with reason "DailyReset";
        // movements with no reason stay in. The window includes its start and excludes its end,
        // and ticket revenue uses the same bounds.
        var query = _db.StockMovements
            .AsNoTracking()
            .Where(m => m.TenantId == _tenant.TenantId)
            .Where(m => m.Type == "Waste"
                     && (m.ReasonCode == null || m.ReasonCode != "DailyReset"))
            .Where(m => m.CreatedAt >= periodStart && m.CreatedAt < periodEnd);

        if (branchId.HasValue)
        {
            query = query.Where(m => m.BranchId == branchId.Value);
        }

        var movements = await query
            .Select(m => new
            {
                m.InventoryItemId,
                m.QuantityInBaseUnit,
                m.CostPerUnit,
                m.ReasonCode
            })
            .ToListAsync(ct);

        // Each quantity is negated before summing, so a movement of -2.5 units at cost 4 adds 2.5
        // to WasteQuantity and 10 to WasteCost.
        var grouped = movements
            .GroupBy(m => m.InventoryItemId)
            .Select(g => new
            {
                InventoryItemId = g.Key,
                WasteQuantity = g.Sum(m => -m.QuantityInBaseUnit),
                WasteCost = g.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit),
                MovementCount = g.Count()
            })
            .ToList();

        // With no waste there is nothing to group, but revenue is still returned so the report
        // shows sales with zero waste.
        if (grouped.Count == 0)
        {
            var noSalesRevenue = await GetSalesRevenue(periodStart, periodEnd, branchId, ct);
            return new ShiftWasteReportDto(
                shiftId,
                periodStart,
                periodEnd,
                [],
                [],
                decimal.Zero,
                decimal.Zero,
                noSalesRevenue,
                decimal.Zero,
                "EGP");
        }

        var affectedItemIds = new HashSet<Guid>(grouped.Select(a => a.InventoryItemId));

        // Finds each item's most frequent reason code. Ties go to the reason met first in load
        // order, because OrderByDescending keeps the original order of equal keys. Items whose
        // movements all lack a reason get no entry here.
        var reasonByItem = movements
            .Where(m => m.ReasonCode != null)
            .GroupBy(m => m.InventoryItemId)
            .ToDictionary(
                g => g.Key,
                g => g
                    .GroupBy(m => m.ReasonCode!)
                    .OrderByDescending(r => r.Count())
                    .Select(r => r.Key)
                    .First());

        // Movements without a reason code are left out of this breakdown, so its totals can be
        // lower than the item totals.
        var byReason = movements
            .Where(m => m.ReasonCode != null)
            .GroupBy(m => m.ReasonCode!)
            .Select(g => new ShiftWasteByReasonDto(
                ReasonCode: g.Key,
                TotalQuantity: g.Sum(m => -m.QuantityInBaseUnit),
                TotalCost: Math.Round(g.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit), 4, MidpointRounding.AwayFromZero),
                Count: g.Count()))
            .OrderByDescending(r => r.TotalCost)
            .ToList();

        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => affectedItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        var byItem = new List<ShiftWasteItemDto>();
        foreach (var a in grouped)
        {
            // Waste for an item id that is not found in InventoryItems is dropped, both from the
            // item list and from the totals below.
            if (!items.TryGetValue(a.InventoryItemId, out var inv)) continue;
            // A missing entry leaves reasonCode null, which becomes the item's TopReasonCode.
            reasonByItem.TryGetValue(a.InventoryItemId, out var reasonCode);
            byItem.Add(new ShiftWasteItemDto(
                InventoryItemId: a.InventoryItemId,
                ItemNameAr: inv.NameAr,
                ItemNameEn: inv.NameEn,
                WasteQuantity: a.WasteQuantity,
                WasteCost: Math.Round(a.WasteCost, 4, MidpointRounding.AwayFromZero),
                TopReasonCode: reasonCode,
                MovementCount: a.MovementCount));
        }
        byItem = byItem.OrderByDescending(i => i.WasteCost).ToList();

        var salesRevenue = await GetSalesRevenue(periodStart, periodEnd, branchId, ct);

        // Totals add up the already rounded item costs in byItem, not the raw movements.
        var totalWasteQty = byItem.Sum(i => i.WasteQuantity);
        var totalWasteCost = byItem.Sum(i => i.WasteCost);
        // Waste is given as a percentage of revenue: a cost of 50 against revenue of 2000 gives
        // 2.5. It is zero when there is no revenue, which avoids dividing by zero.
        var wastePercent = salesRevenue > 0
            ? Math.Round(totalWasteCost / salesRevenue * 100m, 2, MidpointRounding.AwayFromZero)
            : decimal.Zero;

        return new ShiftWasteReportDto(
            shiftId,
            periodStart,
            periodEnd,
            byItem,
            byReason,
            totalWasteQty,
            Math.Round(totalWasteCost, 4, MidpointRounding.AwayFromZero),
            Math.Round(salesRevenue, 4, MidpointRounding.AwayFromZero),
            wastePercent,
            "EGP");
    }

    /// <summary>
    /// Adds the GrandTotal of tickets in state "Closed" or "Paid" whose ClosedAt falls in the
    /// window. The branch filter applies only when a branch is known.
    /// </summary>
    private async Task<decimal> GetSalesRevenue(
        DateTime periodStart,
        DateTime periodEnd,
        Guid? branchId,
        CancellationToken ct)
    {
        var query = _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId)
            .Where(t => t.ClosedAt >= periodStart && t.ClosedAt < periodEnd)
            .Where(t => t.State == "Closed" || t.State == "Paid");

        if (branchId.HasValue)
        {
            query = query.Where(t => t.BranchId == branchId.Value);
        }

        // The nullable cast with coalesce counts a ticket with no total as zero.
        return await query.SumAsync(t => (decimal?)t.GrandTotal ?? 0m, ct);
    }
}
