/*
 * Builds a per-category sales report for the current tenant over a business-calendar date range,
 * optionally limited to one branch. Handle turns the requested dates into a UTC range and composes
 * a deferred ticket query. It joins that query with order lines and products and loads the result
 * into memory, then fetches names only for the categories found. Lines are grouped by category,
 * summed for revenue and items sold, ordered by revenue and given a share of the total.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

public class GetCategorySalesReportQueryHandler : IRequestHandler<GetCategorySalesReportQuery, CategorySalesReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<GetCategorySalesReportQueryHandler> _logger;

    public GetCategorySalesReportQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        IBusinessCalendarProvider calendar, ILogger<GetCategorySalesReportQueryHandler> logger)
    { _tenant = tenant; _db = db; _calendar = calendar; _logger = logger; }

    public async Task<CategorySalesReportDto> Handle(GetCategorySalesReportQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Generating category sales report from {From} to {To}", request.FromDate, request.ToDate);

        // RangeUtc turns the requested business dates into the UTC bounds used to filter tickets.
        var (fromUtc, toUtc) = (await _calendar.GetAsync(ct)).RangeUtc(request.FromDate, request.ToDate);

        var ticketsQuery = _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId)
            .SoldBetween(_db, fromUtc, toUtc);

        // The ticket query has not run yet, so this branch filter becomes part of the single
        // database join below rather than an in-memory filter.
        if (request.BranchId.HasValue)
            ticketsQuery = ticketsQuery.Where(t => t.BranchId == request.BranchId.Value);

        // 1. Fetch sold line items (joining product to get CategoryId)
        var lineItems = await _db.OrderLines
            .AsNoTracking()
            .Join(ticketsQuery, ol => ol.TicketId, t => t.Id, (ol, _) => ol)
            .Where(ol => ol.State != "Voided" && ol.State != "Cancelled" && ol.State != "Gifted")
            .Join(_db.Products.AsNoTracking(), ol => ol.ProductId, p => p.Id, (ol, p) => new
            {
                p.CategoryId,
                ol.Quantity,
                ol.TotalPrice,
                ol.UnitCode
            })
            .ToListAsync(ct);

        // 2. Fetch the names of the categories that were sold
        var categoryIds = lineItems.Where(x => x.CategoryId.HasValue).Select(x => x.CategoryId!.Value).Distinct().ToList();
        // Lines with no CategoryId, or whose id has no matching category row, get the fallback
        // names in step 3.
        var categories = await _db.Categories
            .AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => new { c.NameAr, c.NameEn }, ct);

        // 3. Group sales
        var grouped = lineItems.GroupBy(ol => ol.CategoryId).Select(g =>
        {
            // All lines with a null CategoryId fall into one group whose key is null.
            var categoryId = g.Key;
            var nameAr = "غير مصنف";
            var nameEn = "Uncategorized";
            
            if (categoryId.HasValue && categories.TryGetValue(categoryId.Value, out var cat))
            {
                nameAr = cat.NameAr;
                nameEn = cat.NameEn;
            }

            var revenue = g.Sum(x => x.TotalPrice);
            // Items sold are counted through SaleUnits.ItemsSold using each line's unit code,
            // rather than by adding raw quantities.
            var itemsSold = g.Sum(x => SaleUnits.ItemsSold(x.Quantity, x.UnitCode));

            return new { CategoryId = categoryId, NameAr = nameAr, NameEn = nameEn, Revenue = revenue, Quantity = itemsSold };
        }).OrderByDescending(x => x.Revenue).ToList();

        var totalRevenue = grouped.Sum(x => x.Revenue);

        // Each share is revenue over total as a percentage rounded to two places, so 250 of 1000
        // gives 25.00. When total revenue is not positive, every share is 0, which also avoids a
        // division by zero.
        var report = grouped.Select(g => new CategorySalesItemDto(
            g.CategoryId,
            g.NameAr,
            g.NameEn,
            g.Quantity,
            g.Revenue,
            totalRevenue > 0 ? Math.Round((g.Revenue / totalRevenue) * 100, 2) : 0
        )).ToList();

        // The totals are summed from the same groups, so they always match the sum of the rows.
        return new CategorySalesReportDto(report, totalRevenue, grouped.Sum(x => x.Quantity), "EGP");
    }
}
