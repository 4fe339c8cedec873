/*
 * Builds a per-day sales series covering the last N business days up to today. The handler reads
 * the business calendar once and converts the inclusive date range to UTC bounds. It loads sold
 * moments and totals for the current tenant's tickets in that window, groups them by business date
 * in memory, and emits one entry per day, oldest first, with zeros for days without sales.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;



namespace Alnerio.Application.POS.Queries;

public record SalesTrendDto(
    List<SalesTrendItemDto> Items,
    string Currency);

/// <summary>
/// Last 7 days sales trend. Dates resolve in the business calendar.
/// </summary>
public record GetSalesTrendQuery(int Days = 7)
    : IRequest<SalesTrendDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "reports:view";
}

public class GetSalesTrendQueryHandler : IRequestHandler<GetSalesTrendQuery, SalesTrendDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public GetSalesTrendQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<SalesTrendDto> Handle(
        GetSalesTrendQuery request, CancellationToken ct)
    {
        // Out-of-range requests are coerced rather than rejected: Days = 0 yields 1 day and Days =
        // 45 yields 30.
        var days = Math.Clamp(request.Days, 1, 30);

        // One read for resolution + day boundaries.
        var businessCalendar = await _calendar.GetAsync(ct);
        var today = businessCalendar.Today();
        // The range includes today, so days = 7 with today on the 10th gives a start on the 4th,
        // which is seven dates.
        var start = today.AddDays(-(days - 1));
        var (startUtc, endUtc) = businessCalendar.RangeUtc(start, today);

        var moments = await SoldTickets.Moments(
                SoldTickets.SoldBetween(
                    _db.Tickets.AsNoTracking().Where(t => t.TenantId == _tenant.TenantId), _db, startUtc, endUtc),
                _db)
            .ToListAsync(ct);

        // Resolve each moment to a business day in memory, then group.
        var sold = moments
            .Where(r => r.SoldAt.HasValue)
            .GroupBy(r => businessCalendar.DateOf(r.SoldAt!.Value))
            .ToDictionary(
                g => g.Key,
                g => (Total: g.Sum(r => r.GrandTotal), Count: g.Count()));

        var items = new List<SalesTrendItemDto>();
        for (var i = 0; i < days; i++)
        {
            var d = start.AddDays(i);
            // When a date has no sales, TryGetValue leaves s as the default tuple, so the entry
            // gets total 0 and count 0.
            sold.TryGetValue(d, out var s);
            items.Add(new SalesTrendItemDto(d, s.Total, s.Count));
        }

        return new SalesTrendDto(items, "EGP");
    }
}
