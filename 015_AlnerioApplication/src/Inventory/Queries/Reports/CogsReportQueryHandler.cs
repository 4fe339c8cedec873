/*
 * Builds a cost-of-goods-sold report for the current tenant from closed or paid tickets whose
 * close time falls in a business-calendar date range, optionally narrowed to one branch and one
 * category. Handle first joins tickets to order lines in the database, then does all grouping and
 * arithmetic in memory. Lines are summed per product, a second query maps products to categories,
 * and items are filtered by category. The remaining items feed both the overall totals and a
 * per-category breakdown, with margins as percentages rounded to two places.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

// The query record (DateOnly range; reports:view, Inventory feature), CogsReportDto and CogsCategoryDto are
// declared in CogsReportQuery.cs, CogsItemDto in CogsItemDto.cs.

// ── Handler ────────────────────────────────────────────────────────────

/// <summary>
/// Handles generation of the COGS report.
/// </summary>
public class CogsReportQueryHandler : IRequestHandler<CogsReportQuery, CogsReportDto>
{
    /// <summary>
    /// Supplies the TenantId that scopes the ticket query.
    /// </summary>
    private readonly ICurrentTenantService        _tenant;
    private readonly ITenantDbContext              _db;
    /// <summary>
    /// Turns the request's DateOnly bounds into the UTC instants used to filter ClosedAt.
    /// </summary>
    private readonly IBusinessCalendarProvider     _calendar;
    private readonly ILogger<CogsReportQueryHandler> _logger;

    public CogsReportQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
        IBusinessCalendarProvider calendar, ILogger<CogsReportQueryHandler> logger)
    {
        _tenant = tenant; _db = db; _calendar = calendar; _logger = logger;
    }

    public async Task<CogsReportDto> Handle(CogsReportQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Generating COGS report from {From} to {To}, BranchId={BranchId}, CategoryId={CategoryId}",
            request.FromDate, request.ToDate, request.BranchId, request.CategoryId);

        var bizCal = await _calendar.GetAsync(ct);
        // The filter below keeps ClosedAt >= dateStart and < dateEnd, so the range is half-open
        // and a ticket closed exactly at dateEnd is left out.
        var (dateStart, dateEnd) = bizCal.RangeUtc(request.FromDate, request.ToDate);

        // 1. Closed / Paid tickets in the selected date range for the current tenant
        var ticketsQuery = _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId)
            .Where(t => t.State == "Closed" || t.State == "Paid")
            .Where(t => t.ClosedAt != null && t.ClosedAt >= dateStart && t.ClosedAt < dateEnd);

        // The branch condition is added to the still-unexecuted query, so it becomes part of the
        // join's SQL rather than a later in-memory filter.
        if (request.BranchId.HasValue)
        {
            ticketsQuery = ticketsQuery.Where(t => t.BranchId == request.BranchId.Value);
        }

        // 2. Query order lines matching these tickets
        // Note: EF Core queries run serially, but group/aggregate are done in memory
        // after fetching raw joined lists to ensure maximum compatibility with all providers.
        var rawOrderLines = await _db.OrderLines
            .AsNoTracking()
            .Join(ticketsQuery,
                ol => ol.TicketId,
                t => t.Id,
                (ol, t) => ol)
            .Where(ol => ol.State != "Voided" && ol.State != "Cancelled" && ol.State != "Gifted")
            .Select(ol => new
            {
                ol.ProductId,
                ol.ProductNameAr,
                ol.ProductNameEn,
                ol.Quantity,
                ol.TotalPrice,
                ol.UnitCost,
                ol.UnitCode
            })
            .ToListAsync(ct);

        // With no qualifying lines this returns early with an all-zero report that has the same
        // shape and currency code as the normal path, and it skips the product and category query.
        if (rawOrderLines.Count == 0)
        {
            return new CogsReportDto(
                new List<CogsItemDto>(),
                0m, 0m, 0m, 0m,
                new List<CogsCategoryDto>(),
                "EGP");
        }

        // 3. Group by Product in memory
        var groupedByProduct = rawOrderLines
            .GroupBy(ol => new { ol.ProductId, ol.ProductNameAr, ol.ProductNameEn, ol.UnitCode })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.ProductNameAr,
                g.Key.ProductNameEn,
                g.Key.UnitCode,
                Quantity = g.Sum(ol => ol.Quantity),
                Revenue  = g.Sum(ol => ol.TotalPrice),
                TotalCogs = g.Sum(ol => (ol.UnitCost ?? 0m) * ol.Quantity)
            })
            .OrderByDescending(x => x.Revenue)
            .ToList();

        // 4. Fetch category mapping for these products
        var productIds = groupedByProduct.Select(x => x.ProductId).Distinct().ToList();
        // The inner join leaves out products whose CategoryId has no matching category row. The
        // ids are made distinct because the grouping key also holds names and unit code, so one
        // product can yield several rows that share a lookup.
        var categoryMap = await _db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Join(_db.Categories.AsNoTracking(),
                p => p.CategoryId,
                c => (Guid?)c.Id,
                (p, c) => new
                {
                    ProductId = p.Id,
                    CategoryId = (Guid?)c.Id,
                    CategoryNameAr = c.NameAr,
                    CategoryNameEn = c.NameEn
                })
            .ToDictionaryAsync(
                x => x.ProductId,
                x => new { x.CategoryNameAr, x.CategoryNameEn, x.CategoryId },
                ct);

        // 5. Build CogsItemDto list and apply category filter
        var items = groupedByProduct
            .Select(x =>
            {
                // On a miss cat stays null, so the item gets null category names and a null
                // CategoryId. Under a category filter such items are dropped, and in the breakdown
                // they fall into the group keyed by two empty strings.
                categoryMap.TryGetValue(x.ProductId, out var cat);
                // TotalCogs counts a null UnitCost as zero, so those lines add fully to profit.
                // For example, revenue 200 and cost 150 give gp 50 and mp 50 / 200 * 100 = 25.00.
                var gp = x.Revenue - x.TotalCogs;
                // The guard avoids dividing by zero, and zero or negative revenue yields a margin
                // of 0.
                var mp = x.Revenue > 0m
                    ? Math.Round((gp / x.Revenue) * 100m, 2, MidpointRounding.AwayFromZero)
                    : 0m;

                // CategoryId travels beside the DTO only so the filter can compare ids, and the
                // following Select drops it.
                return new
                {
                    CategoryId = cat?.CategoryId,
                    Dto = new CogsItemDto(
                        x.ProductId,
                        x.ProductNameAr,
                        x.ProductNameEn,
                        cat?.CategoryNameAr,
                        cat?.CategoryNameEn,
                        x.Quantity,
                        x.Revenue,
                        x.TotalCogs,
                        gp,
                        mp,
                        x.UnitCode)
                };
            })
            .Where(x => request.CategoryId == null || x.CategoryId == request.CategoryId)
            .Select(x => x.Dto)
            .ToList();

        // 6. Calculate summary totals
        var totalRevenue = items.Sum(i => i.Revenue);
        // Totals are taken after the category filter, so they describe only the filtered items and
        // are all zero if nothing passes.
        var totalCogs    = items.Sum(i => i.TotalCogs);
        var totalGp      = totalRevenue - totalCogs;
        // The margin comes from summed figures, not the mean of item margins. Items at 100/50 and
        // 300/300 give 50 / 400 = 12.50, not 25.
        var overallMp    = totalRevenue > 0m
            ? Math.Round((totalGp / totalRevenue) * 100m, 2, MidpointRounding.AwayFromZero)
            : 0m;

        // 7. Aggregate by category
        var byCategory = items
            .GroupBy(i => new
            {
                NameAr = i.CategoryNameAr ?? string.Empty,
                NameEn = i.CategoryNameEn ?? string.Empty
            })
            .Select(g => new CogsCategoryDto(
                g.Key.NameAr,
                g.Key.NameEn,
                g.Sum(i => i.Revenue),
                g.Sum(i => i.TotalCogs),
                g.Sum(i => i.GrossProfit)))
            .OrderByDescending(c => c.Revenue)
            .ToList();

        // byCategory groups by the name pair, not by id, so distinct categories with identical
        // Arabic and English names share one row.
        return new CogsReportDto(
            items,
            totalRevenue,
            totalCogs,
            totalGp,
            overallMp,
            byCategory,
            "EGP");
    }
}
