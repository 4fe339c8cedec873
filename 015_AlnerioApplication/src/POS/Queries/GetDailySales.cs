/*
 * Builds the current tenant's sales summary for one business day or a range of them. The handler
 * turns the requested dates into UTC bounds from the business calendar and composes one ticket
 * query filtered by tenant and SoldBetween. That query feeds two database round trips: one for
 * totals, count and currency, and one that joins payments to the same tickets and totals them by
 * payment type. A missing date range end means a single day, and a period with no tickets returns
 * zeros.
 */
using Alnerio.Application;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Gets the business-day sales summary for a date, or a date range, for the daily sales report.
/// </summary>
public partial record GetDailySalesQuery;

/// <summary>
/// Returns revenue / tickets / averages plus cash-vs-card totals
/// for the requested dates, scoped to the current tenant.
/// </summary>
public class GetDailySalesQueryHandler : IRequestHandler<GetDailySalesQuery, DailySalesDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<GetDailySalesQueryHandler> _logger;

    public GetDailySalesQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<GetDailySalesQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<DailySalesDto> Handle(GetDailySalesQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting daily sales for {Date}", request.Date);

        var businessDayCalendar = await _calendar.GetAsync(ct);
        // ToDate falls back to Date, so a query without ToDate covers just that one business day.
        var (from, to) = businessDayCalendar.RangeUtc(request.Date, request.ToDate ?? request.Date);

        var tickets = _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId)
            .SoldBetween(_db, from, to);

        // Grouping on a constant puts every ticket in one group, so sum, count and min come back
        // in one query; with no tickets there is no group and the result is null.
        var stats = await tickets
            .GroupBy(_ => 1)
            .Select(g => new
            {
                TotalSales = g.Sum(t => t.GrandTotal),
                TicketCount = g.Count(),
                Currency = g.Min(t => t.Currency)
            })
            .FirstOrDefaultAsync(ct);

        // This guard also keeps the average below from dividing by zero.
        if (stats == null || stats.TicketCount == 0)
        {
            return new DailySalesDto(0m, 0, 0m, 0m, 0m, "EGP", request.Date);
        }

        var totalSales = stats.TotalSales;
        var ticketCount = stats.TicketCount;
        // For example, 1000.00 over 3 tickets gives 333.333…, which Math.Round on a decimal rounds
        // to 333.33.
        var avgTicket = Math.Round(totalSales / ticketCount, 2);
        // Min returns the alphabetically smallest currency when tickets mix currencies.
        var currency = stats.Currency ?? "EGP";

        var payments = await _db.Payments
            .AsNoTracking()
            .Join(
                tickets,
                p => p.TicketId,
                t => t.Id,
                (p, t) => p)
            .GroupBy(p => p.PaymentType)
            .Select(g => new { PaymentType = g.Key, Total = g.Sum(p => p.Amount) })
            .ToListAsync(ct);

        var cashSales = payments
            .Where(p => p.PaymentType == "Cash")
            .Sum(p => p.Total);

        // Every payment type other than exactly "Cash" counts here. The match is ordinal because
        // the list is already in memory.
        var cardSales = payments
            .Where(p => p.PaymentType != "Cash")
            .Sum(p => p.Total);

        // request.Date is reported even when a ToDate range was summed.
        return new DailySalesDto(totalSales, ticketCount, avgTicket, cashSales, cardSales, currency, request.Date);
    }
}
