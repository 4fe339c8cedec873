/*
 * Builds a per-product sales report for the current tenant over a business-day range, optionally
 * limited to one branch. Handle turns the requested dates into UTC bounds through the business
 * calendar, selects tickets sold in that window, reads their sale lines, and groups them by
 * product and unit, ordered by revenue. A second query supplies category names, and each row gets
 * its percentage share of total revenue.
 */
using System.Linq.Expressions;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

public class GetProductSalesReportQueryHandler
    : Alnerio.Mediation.IRequestHandler<GetProductSalesReportQuery, ProductSalesReportDto>
{
    private readonly Application.Common.Interfaces.ICurrentTenantService _tenant;
    private readonly Application.Common.Interfaces.ITenantDbContext _db;
    private readonly Application.Common.Time.IBusinessCalendarProvider _calendar;
    private readonly Microsoft.Extensions.Logging.ILogger<GetProductSalesReportQueryHandler> _logger;

    public GetProductSalesReportQueryHandler(
        Application.Common.Interfaces.ICurrentTenantService tenant,
        Application.Common.Interfaces.ITenantDbContext db,
        Application.Common.Time.IBusinessCalendarProvider calendar,
        Microsoft.Extensions.Logging.ILogger<GetProductSalesReportQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<ProductSalesReportDto> Handle(
        GetProductSalesReportQuery request,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Generating product sales report from {From} to {To}",
            request.FromDate, request.ToDate);

        // Business-day window → instant boundaries (settings are authoritative).
        var calendar = await _calendar.GetAsync(ct);
        // The calendar converts the requested business days into UTC bounds, and those bounds, not
        // the raw dates, select the tickets.
        var (fromDate, toDate) = calendar.RangeUtc(request.FromDate, request.ToDate);

        // Normalize ticket sales + timed-product usage into one line stream.
        var tickets = SoldTickets.SoldBetween(
                _db.Tickets.AsNoTracking()
                    .Where(t => t.TenantId == _tenant.TenantId),
                _db, fromDate, toDate);

        // The branch filter is composed onto the ticket query before the lines are read, so it
        // narrows the lines themselves.
        if (request.BranchId.HasValue)
            tickets = tickets.Where(t => t.BranchId == request.BranchId.Value);

        // The lines are read once and reused for both the grouping and the item-count total below.
        var lines = await ProductSalesLines.ReadAsync(_db, tickets, productId: null, ct: ct);

        // Aggregate: one row per (product, unit) — selling a case of 12 shouldn't
        // blend with 12 individual cans. Sort by revenue.
        var items = lines
            .GroupBy(ol => new
            {
                ol.ProductId,
                ol.ProductNameAr,
                ol.ProductNameEn,
                ol.UnitCode,
            })
            .Select(g => new
            {
                ProductId = g.Key.ProductId,
                ProductNameAr = g.Key.ProductNameAr,
                ProductNameEn = g.Key.ProductNameEn,
                UnitCode = g.Key.UnitCode,
                QuantitySold = g.Sum(ol => ol.Quantity),
                Revenue = g.Sum(ol => ol.TotalPrice),
                MinutesSold = g.Any(ol => ol.TimedMinutes.HasValue)
                    ? g.Sum(ol => ol.TimedMinutes ?? 0)
                    : (int?)null,
            })
            .OrderByDescending(x => x.Revenue)
            .ToList();

        // The grand revenue is the sum of the grouped rows, so it equals the sum of every line's
        // TotalPrice. Within each row, MinutesSold stays null unless some line in the group has
        // TimedMinutes, and then lines without minutes count as zero.
        var totalRevenue = items.Sum(x => x.Revenue);
        // The per-row QuantitySold adds raw quantities, but this total passes each line's quantity
        // and unit code through SaleUnits.ItemsSold.
        var totalSales = lines.Sum(ol => Domain.Catalog.SaleUnits.ItemsSold(ol.Quantity, ol.UnitCode));

        // Real per-product category from the catalog.
        var productIds = items.Select(x => x.ProductId).Distinct().ToList();
        // The join is inner, so products without a matching category get no dictionary entry.
        var productCategories = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Join(_db.Categories.AsNoTracking(),
                p => p.CategoryId,
                c => (Guid?)c.Id,
                (p, c) => new { p.Id, c.NameAr, c.NameEn })
            .ToDictionaryAsync(x => x.Id, x => (x.NameAr, x.NameEn), ct);

        return new ProductSalesReportDto(
            Items: items.Select(x =>
            {
                // A miss leaves cat as the default tuple, so both category names come out null.
                productCategories.TryGetValue(x.ProductId, out var cat);
                // The share is revenue divided by the total, times 100, rounded to two places: 50
                // of 200 gives 25.00. A zero total yields 0 instead of dividing by zero. The
                // currency is fixed to EGP.
                return new ProductSalesItemDto(
                    x.ProductId,
                    x.ProductNameAr,
                    x.ProductNameEn,
                    cat.NameAr,
                    cat.NameEn,
                    x.QuantitySold,
                    x.Revenue,
                    totalRevenue > 0
                        ? Math.Round(x.Revenue / totalRevenue * 100, 2)
                        : 0m,
                    x.UnitCode,
                    x.MinutesSold);
            }).ToList(),
            TotalRevenue: totalRevenue,
            TotalQuantity: totalSales,
            Currency: "EGP");
    }
}
