/*
 * Classifies inventory items into A, B and C bands by the value they consumed through sale
 * deductions over a recent window of days. Handle reads the current tenant's sale-deduction
 * movements and sums negated quantity times cost per item in memory. It ranks items by that value,
 * adds item and category names from two follow-up lookups, and labels each item by its cumulative
 * share of the total. A per-class summary of counts, values and percentages is then built from the
 * labelled list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class AbcClassificationQueryHandler : IRequestHandler<AbcClassificationQuery, AbcClassificationReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<AbcClassificationQueryHandler> _logger;

    public AbcClassificationQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<AbcClassificationQueryHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<AbcClassificationReportDto> Handle(AbcClassificationQuery request, CancellationToken ct)
    {
        // Requests outside 30 to 365 days are clamped, so 7 becomes 30 and 1000 becomes 365; the
        // report returns the clamped value.
        int days = Math.Clamp(request.Days, 30, 365);
        _logger.LogInformation("Generating ABC classification report. Days={Days}, BranchId={BranchId}",
            days, request.BranchId);

        var cutoff = DateTime.UtcNow.AddDays(-days);

        // Aggregate consumption per item over the period
        // Only count sale deduction movements (negative qty means outflow)
        var movementsQuery = _db.StockMovements
            .AsNoTracking()
            .Where(m => m.TenantId == _tenant.TenantId
                && m.Type == "SaleDeduction"
                && m.CreatedAt >= cutoff);

        // Without a branch, movements from every branch of the tenant are counted.
        if (request.BranchId.HasValue)
            movementsQuery = movementsQuery.Where(m => m.BranchId == request.BranchId.Value);

        // Pull raw rows and group in memory to avoid decimal translation issues
        var movements = await movementsQuery
            .Select(m => new { m.InventoryItemId, m.QuantityInBaseUnit, m.CostPerUnit })
            .ToListAsync(ct);

        // Outflows are stored as negative quantities, so negating them gives positive value: -3
        // units at 2.50 gives 7.50. Items whose net sum is zero or less are dropped. The
        // descending order is what the cumulative classification below relies on.
        var aggregated = movements
            .GroupBy(m => m.InventoryItemId)
            .Select(g => new UsageAggregation
            {
                InventoryItemId = g.Key,
                UsageValue = g.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit),
            })
            .Where(u => u.UsageValue > 0)
            .OrderByDescending(u => u.UsageValue)
            .ToList();

        // With no positive usage, an empty list and an all-zero summary are returned, still
        // carrying the clamped days.
        if (aggregated.Count == 0)
        {
            return new AbcClassificationReportDto(
                new List<AbcItemDto>(),
                new AbcSummaryDto(0, 0m, 0m, 0, 0m, 0m, 0, 0m, 0m),
                0m, days, "EGP");
        }

        // Load item details in one query
        var itemIds = aggregated.Select(u => u.InventoryItemId).ToList();
        // An item id missing from this dictionary still appears in the report, with empty names
        // and a null SKU.
        var items = await _db.InventoryItems
            .AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Load categories referenced
        var categoryIds = items.Values
            .Where(i => i.CategoryId.HasValue)
            .Select(i => i.CategoryId!.Value)
            .Distinct()
            .ToList();
        // The category query is skipped when no loaded item has a category.
        var categories = categoryIds.Count > 0
            ? await _db.Categories
                .AsNoTracking()
                .Where(c => categoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => (c.NameAr, c.NameEn), ct)
            : new Dictionary<Guid, (string, string)>();

        // Compute cumulative % and classify
        decimal total = aggregated.Sum(u => u.UsageValue);
        decimal running = 0m;

        var rawItems = new List<AbcItemDto>(aggregated.Count);
        // Each item is classed by the cumulative percentage including itself. Values 50, 30, 15
        // and 5 (total 100) give 50, 80, 95 and 100, so the labels are A, A, B and C.
        foreach (var usage in aggregated)
        {
            running += usage.UsageValue;
            decimal cumulativePct = total != 0m
                ? Math.Round((running / total) * 100m, 2, MidpointRounding.AwayFromZero)
                : 0m;

            // Both bounds are inclusive and are applied after rounding to two places, so 80.004
            // rounds to 80.00 and stays A.
            string classification = cumulativePct <= 80m ? "A" :
                                    cumulativePct <= 95m ? "B" : "C";

            string? catNameAr = null, catNameEn = null;
            string itemNameAr = string.Empty, itemNameEn = string.Empty;
            string? sku = null;
            if (items.TryGetValue(usage.InventoryItemId, out var it))
            {
                itemNameAr = it.NameAr;
                itemNameEn = it.NameEn;
                sku = it.SKU;
                if (it.CategoryId.HasValue && categories.TryGetValue(it.CategoryId.Value, out var c))
                {
                    catNameAr = c.Item1;
                    catNameEn = c.Item2;
                }
            }

            rawItems.Add(new AbcItemDto(
                usage.InventoryItemId,
                itemNameAr, itemNameEn, sku, catNameAr, catNameEn,
                Math.Round(usage.UsageValue, 4, MidpointRounding.AwayFromZero),
                cumulativePct,
                classification));
        }

        // Compute stats per class
        var aClass = rawItems.Where(i => i.Classification == "A").ToList();
        var bClass = rawItems.Where(i => i.Classification == "B").ToList();
        var cClass = rawItems.Where(i => i.Classification == "C").ToList();

        // Class sums add the per-item values already rounded to four places, but the percentages
        // divide by the unrounded total. The three percentages may therefore not add to exactly
        // 100.
        decimal aUsage = aClass.Sum(i => i.AnnualUsageValue);
        decimal bUsage = bClass.Sum(i => i.AnnualUsageValue);
        decimal cUsage = cClass.Sum(i => i.AnnualUsageValue);

        var summary = new AbcSummaryDto(
            ClassACount: aClass.Count,
            ClassAValue: aUsage,
            ClassAPercent: total != 0m ? Math.Round((aUsage / total) * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
            ClassBCount: bClass.Count,
            ClassBValue: bUsage,
            ClassBPercent: total != 0m ? Math.Round((bUsage / total) * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
            ClassCCount: cClass.Count,
            ClassCValue: cUsage,
            ClassCPercent: total != 0m ? Math.Round((cUsage / total) * 100m, 2, MidpointRounding.AwayFromZero) : 0m);

        return new AbcClassificationReportDto(rawItems, summary, total, days, "EGP");
    }

    /// <summary>
    /// Holds one item's summed usage value between the grouping step and the name lookups.
    /// </summary>
    private class UsageAggregation
    {
        public Guid InventoryItemId { get; init; }
        public decimal UsageValue { get; init; }
    }
}
