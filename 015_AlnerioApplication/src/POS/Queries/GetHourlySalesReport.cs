/*
 * Builds a per-hour sales breakdown for one business day or a range of days. The handler gets the
 * business calendar and turns the requested dates into a UTC window. It then loads the current
 * tenant's tickets sold in that window, optionally for one branch, and groups them in memory by
 * local hour. It returns all 24 hours with totals and the hour with the most revenue.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

public record HourlySalesItemDto(int Hour, int TicketCount, decimal Revenue);

public record HourlySalesReportDto(
    List<HourlySalesItemDto> Items,
    decimal TotalRevenue,
    int TotalTickets,
    int? PeakHour,
    string Currency);

/// <summary>
/// When ToDate is null, the report covers only Date.
/// </summary>
public record GetHourlySalesReportQuery(DateOnly Date, Guid? BranchId, DateOnly? ToDate = null)
    : IRequest<HourlySalesReportDto>, Alnerio.Application.Common.Behaviors.IRequirePermission
{
    string Alnerio.Application.Common.Behaviors.IRequirePermission.RequiredPermission => "reports:view";
}

public class GetHourlySalesReportQueryHandler
    : IRequestHandler<GetHourlySalesReportQuery, HourlySalesReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<GetHourlySalesReportQueryHandler> _logger;

    public GetHourlySalesReportQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<GetHourlySalesReportQueryHandler> logger)
    { _tenant = tenant; _db = db; _calendar = calendar; _logger = logger; }

    public async Task<HourlySalesReportDto> Handle(GetHourlySalesReportQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Generating hourly sales report for {Date}", request.Date);
        var businessCalendar = await _calendar.GetAsync(ct);
        // The calendar sets both ends of the UTC window, so the day boundaries follow the business
        // calendar, not midnight UTC.
        var (fromUtc, toUtc) = businessCalendar.RangeUtc(request.Date, request.ToDate ?? request.Date);

        var query = _db.Tickets.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId);

        query = SoldTickets.SoldBetween(query, _db, fromUtc, toUtc);

        if (request.BranchId.HasValue)
            query = query.Where(t => t.BranchId == request.BranchId.Value);

        // Grouping runs in memory after ToListAsync, because LocalHourOf is called on each loaded
        // row; rows without SoldAt are dropped.
        var sold = await SoldTickets.Moments(query, _db).ToListAsync(ct);
        var hourly = sold
            .Where(r => r.SoldAt.HasValue)
            .GroupBy(r => businessCalendar.LocalHourOf(r.SoldAt!.Value))
            .Select(g => new { Hour = g.Key, TicketCount = g.Count(), Revenue = g.Sum(r => r.GrandTotal) })
            .ToList();

        // Build all 24 hours, filling gaps with zeros
        var hourMap = hourly.ToDictionary(x => x.Hour, x => (x.TicketCount, x.Revenue));
        var items = Enumerable.Range(0, 24).Select(h =>
        {
            // A missing hour leaves the default tuple, giving 0 tickets and 0 revenue.
            hourMap.TryGetValue(h, out var data);
            return new HourlySalesItemDto(h, data.TicketCount, data.Revenue);
        }).ToList();

        var totalRevenue = items.Sum(x => x.Revenue);
        var totalTickets = items.Sum(x => x.TicketCount);
        // The sort is stable, so in a revenue tie the earliest hour wins. With no tickets, the
        // peak is null.
        var peakHour = totalTickets > 0 ? items.OrderByDescending(x => x.Revenue).First().Hour : (int?)null;

        return new HourlySalesReportDto(items, totalRevenue, totalTickets, peakHour, "EGP");
    }
}
