/*
 * Compares each stored per-item, per-store stock figure with the total of its recorded stock
 * movements and reports the records that disagree. Handle loads the tenant's stock rows under the
 * request's optional branch and store filters, then sums movements under matching filters. It then
 * loads store names and item details only for the ids found in those rows. All reads are
 * untracked, so nothing is written back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

public class ReconcileStockCommandHandler : IRequestHandler<ReconcileStockCommand, List<StockDiscrepancyDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ReconcileStockCommandHandler> _logger;

    public ReconcileStockCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ReconcileStockCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty list when no stock row matches; otherwise one entry per row whose drift
    /// exceeds the tolerance, in the order the rows were read.
    /// </summary>
    public async Task<List<StockDiscrepancyDto>> Handle(ReconcileStockCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Reconciling stock for tenant {TenantId}, branch filter: {BranchId}, store filter: {StoreId}",
            _tenant.TenantId, request.BranchId, request.StoreId);

        // 1. Fetch current BranchStock records (filtered)
        var branchStocksQuery = _db.BranchStocks.AsNoTracking()
            .Where(bs => bs.TenantId == _tenant.TenantId);
        if (request.BranchId.HasValue)
            branchStocksQuery = branchStocksQuery.Where(bs => bs.BranchId == request.BranchId.Value);
        if (request.StoreId.HasValue)
            branchStocksQuery = branchStocksQuery.Where(bs => bs.StoreId == request.StoreId.Value);
        else
        {
            // Without a store filter, rows are kept only when their store exists and is active;
            // with one, the store's active flag is not checked.
            branchStocksQuery = branchStocksQuery.Where(bs =>
                _db.Stores.Any(s => s.Id == bs.StoreId && s.IsActive));
        }
        var branchStocks = await branchStocksQuery.ToListAsync(ct);

        // Returning early here skips the movement, store and item queries.
        if (branchStocks.Count == 0)
        {
            _logger.LogInformation("No branch stocks found for reconciliation");
            return new List<StockDiscrepancyDto>();
        }

        // 2. Calculate expected stock from ledger (SUM of all movements)
        var movementsQuery = _db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == _tenant.TenantId);
        if (request.BranchId.HasValue)
            movementsQuery = movementsQuery.Where(m => m.BranchId == request.BranchId.Value);
        if (request.StoreId.HasValue)
            movementsQuery = movementsQuery.Where(m => m.StoreId == request.StoreId.Value);

        // Sums are keyed by item and store only, so without a branch filter, movements from every
        // branch for that pair add into one total. Each group key is unique, which lets
        // ToDictionary below build the lookup without duplicate-key errors.
        var ledgerSums = await movementsQuery
            .GroupBy(m => new { m.InventoryItemId, m.StoreId })
            .Select(g => new
            {
                g.Key.InventoryItemId,
                g.Key.StoreId,
                CalculatedStock = g.Sum(m => m.QuantityInBaseUnit)
            })
            .ToListAsync(ct);

        // Build lookup: (ItemId, StoreId) -> CalculatedStock
        var ledgerLookup = ledgerSums.ToDictionary(
            x => (x.InventoryItemId, x.StoreId),
            x => x.CalculatedStock);

        // 3. Fetch store names for discrepancy report (scoped to branch stock stores)
        var storeIds = branchStocks.Select(bs => bs.StoreId).Distinct().ToList();
        var storeNames = await _db.Stores.AsNoTracking()
            .Where(s => storeIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // Also scope items to those that have branch stock records
        var itemIds = branchStocks.Select(bs => bs.InventoryItemId).Distinct().ToList();
        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // 4. Compare and build discrepancy list
        var discrepancies = new List<StockDiscrepancyDto>();
        foreach (var bs in branchStocks)
        {
            var storedStock = bs.CurrentStock;
            // A pair with no movements yields zero, so the whole recorded stock shows up as drift.
            var calculatedStock = ledgerLookup.GetValueOrDefault((bs.InventoryItemId, bs.StoreId));
            // Positive drift means the stored figure is above the ledger: stored 10 against a sum
            // of 9.5 gives 0.5, which is reported, while a difference of exactly 0.0001 is not.
            var delta = storedStock - calculatedStock;

            // Tolerance: only report if difference > 0.0001
            if (Math.Abs(delta) > 0.0001m)
            {
                // If the item was not loaded, item stays null and the entry falls back to empty
                // names and the "Basic" tracking mode; a store missing from storeNames likewise
                // gets an empty name.
                items.TryGetValue(bs.InventoryItemId, out var item);
                discrepancies.Add(new StockDiscrepancyDto(
                    InventoryItemId: bs.InventoryItemId,
                    ItemNameAr: item?.NameAr ?? string.Empty,
                    ItemNameEn: item?.NameEn ?? string.Empty,
                    BranchId: bs.BranchId,
                    RecordedStock: storedStock,
                    CalculatedStock: calculatedStock,
                    Drift: delta,
                    TrackingMode: item?.TrackingMode ?? "Basic",
                    StoreId: bs.StoreId,
                    StoreName: storeNames.GetValueOrDefault(bs.StoreId, string.Empty)));
            }
        }

        _logger.LogInformation("Reconciliation complete: {Count} discrepancies found", discrepancies.Count);
        return discrepancies;
    }
}
