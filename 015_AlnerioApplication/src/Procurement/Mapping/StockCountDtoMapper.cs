using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Procurement.Aggregates;

namespace Alnerio.Application.Procurement.Mapping;

/// <summary>
/// DTO projection of a <see cref="StockCount"/> aggregate + its children.
/// Centralised so all StockCount endpoints return the same shape and the
/// client grid doesn't have to do its own cross-join.
///
/// <para>
/// Performance note: this mapper is called per-write (Create/Update/
/// Submit/Approve/Cancel) AND per-read (Get/GetAll). Child data is
/// batched across the whole count list:
///   1) ONE InventoryItems lookup keyed by all distinct InventoryItemId
///      across the count list.
///   2) ONE BranchStocks lookup keyed by (StoreId, InventoryItemId) for
///      every (count, distinct item) pair.
///   3) Lines with a variance whose (store, item) pair has no BranchStock
///      row fall back to the new-row cost rule, once per missing pair.
/// </para>
/// </summary>
internal static class StockCountDtoMapper
{
    /// <summary>Build a DTO from an aggregate. Single-aggregate helper.</summary>
    public static async Task<StockCountDto> BuildDto(
        ITenantDbContext db, StockCount count, CancellationToken ct)
    {
        // BuildPageAsync returns one DTO per input count in input order, so index 0 is this count.
        var page = await BuildPageAsync(db, new[] { count }, ct);
        return page[0];
    }

    /// <summary>
    /// Build DTOs for many counts in a single round-trip per child resource.
    /// This is the hot path for list / report endpoints.
    /// </summary>
    public static async Task<List<StockCountDto>> BuildPageAsync(
        ITenantDbContext db, IReadOnlyList<StockCount> counts, CancellationToken ct)
    {
        // Empty input returns early, before any query runs.
        if (counts.Count == 0) return new List<StockCountDto>();

        // 1) Unique inventory item ids across all lines in the batch.
        var itemIds = counts
            .SelectMany(c => c.Lines)
            .Select(l => l.InventoryItemId)
            .Distinct()
            .ToList();

        var storeIds = counts.Select(c => c.StoreId).Distinct().ToList();

        Dictionary<Guid, (string NameAr, string? NameEn, string TrackingMode)> itemNames
            = new();
        if (itemIds.Count > 0)
        {
            itemNames = await db.InventoryItems
                .AsNoTracking()
                .Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.NameAr, i.NameEn, i.TrackingMode })
                .ToDictionaryAsync(i => i.Id, i => (i.NameAr, i.NameEn, i.TrackingMode), ct);
        }

        // 2) (StoreId, ItemId) -> CostPrice for every BranchStock row the
        //    count's lines may reference. Two-key filter; ToDictionaryAsync
        //    needs a single key, so we project to a tuple.
        Dictionary<(Guid StoreId, Guid ItemId), decimal> costLookup = new();
        // With no lines there is nothing to price; skipping also avoids sending an empty Contains
        // filter to the database.
        if (itemIds.Count > 0)
        {
            costLookup = await db.BranchStocks
                .AsNoTracking()
                .Where(bs => storeIds.Contains(bs.StoreId)
                          && itemIds.Contains(bs.InventoryItemId))
                .Select(bs => new { bs.StoreId, bs.InventoryItemId, bs.CostPrice })
                .ToDictionaryAsync(
                    bs => (bs.StoreId, bs.InventoryItemId),
                    bs => bs.CostPrice,
                    ct);
        }

        // 3) Variance lines without a BranchStock row: resolve the cost a
        //    new stock row would get, once per (store, item) pair.
        foreach (var c in counts)
        {
            // Steps 1 and 2 must run first: this loop relies on costLookup already holding every
            // existing BranchStock row, otherwise it would request a new-row cost for pairs that
            // do have one.
            foreach (var itemId in c.Lines
                .Where(l => l.VarianceQuantity != 0m)
                .Select(l => l.InventoryItemId))
            {
                // Lines are not deduplicated per count, so the same item can appear twice; this
                // check, plus the write below, makes the new-row cost lookup run once per (store,
                // item) pair even across counts sharing a store.
                if (costLookup.ContainsKey((c.StoreId, itemId))) continue;
                costLookup[(c.StoreId, itemId)] = await Inventory.Stores.NewStockRowCost.ForAsync(
                    db, c.TenantId, StoreRef.Of(c), itemId, ct);
            }
        }

        // 4) Store names.
        var storeNames = await db.Stores
            .AsNoTracking()
            .Where(s => storeIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name })
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // 5) Map each count. Pure, in-memory after the lookups above.
        var result = new List<StockCountDto>(counts.Count);
        foreach (var c in counts)
            result.Add(Map(c, itemNames, costLookup, storeNames.GetValueOrDefault(c.StoreId) ?? string.Empty));
        return result;
    }

    private static StockCountDto Map(
        StockCount count,
        Dictionary<Guid, (string NameAr, string? NameEn, string TrackingMode)> itemNames,
        Dictionary<(Guid StoreId, Guid ItemId), decimal> costLookup,
        string storeName)
    {
        var lineDtos = count.Lines
            .Select(l =>
            {
                // An item id absent from the lookup leaves info as the default tuple, so both
                // names come out null even though NameAr is declared non-null.
                itemNames.TryGetValue(l.InventoryItemId, out var info);
                return new StockCountLineDto(
                    l.Id,
                    l.InventoryItemId,
                    info.NameAr,
                    info.NameEn,
                    l.SystemQuantity,
                    l.PhysicalQuantity,
                    l.VarianceQuantity,
                    l.Notes,
                    info.TrackingMode ?? "Basic");
            })
            .ToList();

        // Counts every line with a non-zero variance, surpluses included, not just shortages.
        var shortageCount = lineDtos.Count(l => l.VarianceQuantity != 0m);

        // Estimated value: absolute variance times the store's unit cost
        // for the item (0 when no cost is known).
        decimal estimatedValue = count.Lines.Sum(l =>
        {
            // A missing pair leaves cost at 0, so the line adds nothing. Lines with zero variance
            // also add nothing whatever their cost, which is why step 3 skips them. Example:
            // variance -3 at cost 2.50 adds 7.50, the same as +3; shortages and surpluses never
            // cancel.
            costLookup.TryGetValue((count.StoreId, l.InventoryItemId), out var cost);
            return Math.Abs(l.VarianceQuantity) * cost;
        });

        return new StockCountDto(
            count.Id,
            count.CountNumber,
            count.BranchId,
            count.CountType,
            count.Status,
            count.CountedByUserId,
            count.ApprovedByUserId,
            count.CreatedAt,
            count.SubmittedAt,
            count.ApprovedAt,
            count.Notes,
            estimatedValue,
            lineDtos.Count,
            shortageCount,
            lineDtos,
            count.StoreId,
            storeName);
    }
}
