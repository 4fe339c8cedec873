/*
 * Builds one item's stock card for a tenant, after checking that the item, any requested branch
 * and any requested store belong to that tenant. It first loads lookup maps for branches, stores
 * and units. Inside one snapshot scope it then runs the balance sums, the row count, the page of
 * movements and the stock rows. After the scope closes, it works out on-hand and average cost,
 * resolves user names and source documents, and turns each movement into a line with its running
 * balance. Finally it puts the header totals, the ledger check and the paged lines into one DTO.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// The read feature behind the item card: one stock item's movements within a store, a branch
/// or the whole tenant. Pure query — there is no command to validate, so no validator.
///
/// The opening balance is the sum of every movement before the range; the range's incoming
/// and outgoing totals, the count and the page of rows come from the movements inside it.
/// The rows page orders on (CreatedAt, Id), and the running balance of a page starts from the
/// opening plus every row on the pages before it.
///
/// No from → the calendar's month-start; no to → today.
/// </summary>
public static class ItemCardReader
{
    public const int PageSize = 100;
    public const int PrintLimit = 5000;

    /// <summary>
    /// The page number starts at 1. Page 3 with take 100 skips the first 200 ordered rows of the
    /// period.
    /// </summary>
    public static async Task<ItemCardDto> ReadAsync(
        ITenantDbContext db,
        IReadSnapshot snapshot,
        Guid tenantId,
        BusinessCalendar calendar,
        Guid itemId,
        Guid? branchId,
        Guid? storeId,
        DateOnly? from,
        DateOnly? to,
        int page,
        int take,
        CancellationToken ct)
    {
        // The item must match both the id and the tenant, so another tenant's item is reported as
        // not found.
        var item = await db.InventoryItems.AsNoTracking()
                       .FirstOrDefaultAsync(i => i.Id == itemId && i.TenantId == tenantId, ct)
                   ?? throw new NotFoundException(nameof(InventoryItem), itemId);

        var branchNames = await db.Branches.AsNoTracking().Where(b => b.TenantId == tenantId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        if (branchId is { } requestedBranchId && !branchNames.ContainsKey(requestedBranchId))
            throw new NotFoundException("Branch", requestedBranchId);

        var stores = await db.Stores.AsNoTracking().Where(s => s.TenantId == tenantId)
            .Select(s => new { s.Id, s.BranchId, s.Name }).ToListAsync(ct);
        // A store whose branch is not in the branch map gets an empty branch name instead of
        // failing.
        var storeNames = stores.ToDictionary(s => s.Id, s => new ItemCardStoreName(s.BranchId, branchNames.GetValueOrDefault(s.BranchId, ""), s.Name));
        if (storeId is { } sid)
        {
            if (!storeNames.TryGetValue(sid, out var an))
                throw StoreDirectory.NotFound(sid);
            // When both ids are given, the store's own branch must match the requested branch. The
            // branch id is then overwritten with the store's branch, so the DTO reports it and the
            // branch-level cost fallback below can apply.
            if (branchId is { } b && b != an.BranchId)
                throw StoreDirectory.NotInBranch(an.StoreName);
            branchId = an.BranchId;
        }

        var uoms = await db.UnitsOfMeasurement.AsNoTracking().Where(u => u.TenantId == tenantId)
            .ToDictionaryAsync(u => u.Id, ct);
        // The base unit may be missing from the map; the item DTO then uses empty unit names.
        uoms.TryGetValue(item.BaseUomId, out var baseUom);

        var settings = await db.TenantSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.TenantId == tenantId, ct);
        var today = calendar.Today();
        var periodFrom = from ?? calendar.MonthStart();
        var periodTo = to ?? today;
        var (fromUtc, toUtcExclusive) = calendar.RangeUtc(periodFrom, periodTo);
        // A live range reaches today or later. Only then is the ledger compared with the current
        // on-hand stock.
        var isLiveRange = periodTo >= today;
        // The product is worked out in long and capped at int.MaxValue, so a very large page
        // cannot overflow into a negative skip.
        var skip = (int)Math.Min((long)(page - 1) * take, int.MaxValue);

        decimal openingBalance, periodIn, periodOut, skipBefore;
        int total;
        List<StockMovement> movements;
        List<BranchStock> counts;
        Dictionary<Guid, decimal> storeTotals;
        Dictionary<Guid, Guid> storeBranches;

        await using (var scope = await snapshot.BeginAsync(db, ct))
        {
            IQueryable<StockMovement> inventoryFilter = db.StockMovements.AsNoTracking()
                .Where(m => m.TenantId == tenantId && m.InventoryItemId == itemId);
            // A store filter takes precedence over a branch filter; with neither, every movement
            // of the item in the tenant counts.
            var structureFilter = storeId is { } onlyStore
                ? inventoryFilter.Where(m => m.StoreId == onlyStore)
                : branchId is { } onlyBranch
                    ? inventoryFilter.Where(m => m.BranchId == onlyBranch)
                    : inventoryFilter;
            var periodFilter = structureFilter.Where(m => m.CreatedAt >= fromUtc && m.CreatedAt < toUtcExclusive);

            // Quantities are signed, so summing everything before the range start gives the
            // balance carried into it.
            openingBalance = await structureFilter
                .Where(m => m.CreatedAt < fromUtc).SumAsync(m => m.QuantityInBaseUnit, ct);
            periodIn = await periodFilter
                .Where(m => m.QuantityInBaseUnit > 0).SumAsync(m => m.QuantityInBaseUnit, ct);
            // Outgoing quantities are negated so both totals are positive. For example, movements
            // of +10, -4 and -3 give 10 in and 7 out.
            periodOut = await periodFilter
                .Where(m => m.QuantityInBaseUnit < 0).SumAsync(m => -m.QuantityInBaseUnit, ct);
            total = await periodFilter.CountAsync(ct);

            var ordered = periodFilter.OrderBy(m => m.CreatedAt).ThenBy(m => m.Id);
            // This sums the rows on earlier pages using the same (CreatedAt, Id) order as the page
            // query. The Id tie-break keeps rows with equal timestamps on the same side of the
            // page boundary, so the running balance carries on correctly from the page before.
            skipBefore = skip == 0
                ? 0m
                : await ordered.Take(skip).SumAsync(m => m.QuantityInBaseUnit, ct);

            movements = await ordered.Skip(skip).Take(take).ToListAsync(ct);

            // Stock rows are narrowed by the same store-or-branch rule as the movements, so
            // on-hand and ledger cover the same structure.
            var stockFilter = db.BranchStocks.AsNoTracking()
                .Where(s => s.TenantId == tenantId && s.InventoryItemId == itemId);
            if (storeId is { } stockStore)
                stockFilter = stockFilter.Where(s => s.StoreId == stockStore);
            else if (branchId is { } stockBranch)
                stockFilter = stockFilter.Where(s => s.BranchId == stockBranch);
            counts = await stockFilter.ToListAsync(ct);

            storeTotals = new Dictionary<Guid, decimal>();
            storeBranches = new Dictionary<Guid, Guid>();

            // The per-store ledger-vs-on-hand audit needs every event from the structure's
            // opening — the period alone would reconcile only the in-range delta.
            // A range that ends in the past settles nothing; the check stays empty.
            if (isLiveRange)
            {
                // Grouping is by store and branch pair, so one store can come back in several
                // rows. Their totals are added per store, and the first branch seen is kept.
                var storeGroups = await structureFilter
                    .GroupBy(m => new { m.StoreId, m.BranchId })
                    .Select(g => new { g.Key.StoreId, g.Key.BranchId, Total = g.Sum(m => m.QuantityInBaseUnit) })
                    .ToListAsync(ct);
                foreach (var row in storeGroups)
                {
                    storeTotals[row.StoreId] = storeTotals.GetValueOrDefault(row.StoreId) + row.Total;
                    storeBranches.TryAdd(row.StoreId, row.BranchId);
                }
            }
        }

        // Stores that have stock rows but no movements still get a branch mapping for the ledger
        // check.
        foreach (var s in counts)
            storeBranches.TryAdd(s.StoreId, s.BranchId);
        var onHandByStore = counts.GroupBy(s => s.StoreId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.CurrentStock));

        // With a store, the first stock row's cost is used. Otherwise, for a branch, the code
        // takes a weighted average over rows with positive stock: 10 units at 2.00 and 30 at 3.00
        // give 110 / 40 = 2.75. If there is no positive stock, a single row's cost is used. With
        // neither store nor branch, the average cost stays null.
        var averageCost = storeId is { } ? counts.FirstOrDefault()?.CostPrice : null;
        if (averageCost is null && branchId is { })
        {
            var position = counts.Where(s => s.CurrentStock > 0).ToList();
            var onHand = position.Sum(s => s.CurrentStock);
            if (onHand > 0)
                averageCost = Math.Round(position.Sum(s => s.CurrentStock * s.CostPrice) / onHand, 4, MidpointRounding.AwayFromZero);
            else if (counts.Count == 1)
                averageCost = counts[0].CostPrice;
        }

        // Names are looked up only for the users who created rows on this page.
        var userIds = movements.Select(r => r.CreatedByUserId).Distinct().ToList();
        var userNames = await db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var docs = await ItemCardDocumentResolver.ResolveAsync(db, tenantId, itemId, movements, branchNames, ct);
        // The page's starting balance combines the opening balance with the sum of the earlier
        // pages' rows, and each row's quantity then moves it along.
        var running = ItemCardBalances.Running(ItemCardBalances.PageStart(openingBalance, skipBefore), movements.Select(r => r.QuantityInBaseUnit));
        var lines = new List<ItemCardLineDto>(movements.Count);
        for (var i = 0; i < movements.Count; i++)
        {
            var r = movements[i];
            var d = docs[r.Id];
            uoms.TryGetValue(r.UomId, out var uom);
            // Each row's signed base quantity is split into an incoming and an outgoing column.
            // The quantity is shown as an absolute value in the movement's own unit, and a flag
            // marks rows whose unit differs from the item's base unit.
            lines.Add(new ItemCardLineDto(
                r.Id, DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc), r.BranchId,
                branchNames.TryGetValue(r.BranchId, out var bn) ? bn : "",
                r.Type, d.Kind, d.Number, d.DocumentId, d.DocumentDate, d.CounterpartBranchName,
                r.Reason, r.ReasonCode,
                r.QuantityInBaseUnit > 0 ? r.QuantityInBaseUnit : 0m,
                r.QuantityInBaseUnit < 0 ? -r.QuantityInBaseUnit : 0m,
                running[i],
                Math.Abs(r.Quantity), uom?.Name, uom?.NameAr,
                r.UomId != item.BaseUomId,
                ItemCardCostBasis.PerBaseUnit(r.Type, r.CostPerUnit, r.Quantity, r.QuantityInBaseUnit),
                r.BatchNumber,
                r.ExpiryDate is { } ex ? DateTime.SpecifyKind(ex, DateTimeKind.Utc) : null,
                userNames.TryGetValue(r.CreatedByUserId, out var un) ? un : null,
                d.CounterpartStoreName,
                r.StoreId,
                storeNames.TryGetValue(r.StoreId, out var sn) ? sn.StoreName : ""));
        }

        var itemDto = new ItemCardItemDto(
            item.Id, item.SKU ?? "", item.NameAr, item.NameEn, item.BaseUomId,
            baseUom?.Name ?? "", baseUom?.NameAr ?? "", item.TrackingMode, item.CostingMethod);

        // The closing balance is opening + in − out, which equals opening plus the period's net
        // movement. On-hand adds up every stock row that matched the filter. The store name lookup
        // uses the store id checked at the start.
        return new ItemCardDto(
            itemDto, branchId,
            branchId is { } bid ? branchNames.GetValueOrDefault(bid, "") : null,
            periodFrom, periodTo, calendar.IanaZoneId(),
            settings?.BusinessName ?? "", settings?.BusinessNameAr,
            openingBalance, periodIn, periodOut, openingBalance + periodIn - periodOut,
            onHandByStore.Values.Sum(),
            averageCost,
            ItemCardLedgerCheck.Evaluate(isLiveRange, storeTotals, onHandByStore, storeNames, storeBranches, branchNames),
            new PagedResult<ItemCardLineDto>(lines, total, page, take),
            storeId,
            storeId is { } sd ? storeNames[sd].StoreName : null);
    }
}
