/*
 * Applies a physical stock count to a branch by comparing each counted quantity with the stored
 * stock row and recording the difference as adjustment movements. The handler first loads the
 * items, then resolves and locks every target store, then bulk-loads stock rows, base units, open
 * batch lots and named serial records. After that, the per-adjustment loop only reads from these
 * in-memory maps. For batch-tracked items, a shortfall is taken from existing lots and a surplus
 * goes into a new adjustment lot. Serial records are checked and updated against the same
 * variance, and all changes are saved together before the transaction commits.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// The returned list holds one headline DTO per adjustment whose variance is non-zero, so items
/// whose count already matches stock produce no entry.
/// </summary>
public class ApplyReconciliationCommandHandler : IRequestHandler<ApplyReconciliationCommand, List<StockMovementDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ApplyReconciliationCommandHandler> _logger;

    /// <summary>
    /// Used for both reason arguments of every movement created here.
    /// </summary>
    public const string ReconciliationReasonCode = "Reconciliation";

    public ApplyReconciliationCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ApplyReconciliationCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<StockMovementDto>> Handle(ApplyReconciliationCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Applying reconciliation adjustments for branch {BranchId}, {Count} items",
            request.BranchId, request.Adjustments.Count);

        // Items outside the current tenant are filtered out by the query below, so an adjustment
        // naming one later fails with NotFoundException instead of being applied.
        var itemIds = request.Adjustments.Select(a => a.InventoryItemId).Distinct().ToList();

        var itemsById = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId
                     && itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Started before stores are resolved and locked, so the locks and all later writes share
        // it. The result can be null, and then no commit happens at the end.
        await using var tx = await Stores.StoreTransactions.BeginOrJoinAsync(_db, ct);

        // Each adjustment targets one store: a per-adjustment StoreId, else a request-level
        // StoreId, else the store resolved for the request's branch.
        var storeByKey = new Dictionary<Guid, Domain.Inventory.StoreRef>();
        Domain.Inventory.StoreRef? requestStore = null;
        var parsed = new List<(ReconciliationAdjustment Adj, Domain.Inventory.StoreRef Store)>();
        foreach (var a in request.Adjustments)
        {
            Guid? key = a.StoreId ?? request.StoreId;
            Domain.Inventory.StoreRef store;
            if (key is Guid k)
            {
                // Caches by explicit store id, so each distinct id is resolved only once however
                // many adjustments name it.
                if (!storeByKey.TryGetValue(k, out store!))
                {
                    store = await Stores.StoreDirectory.ResolveExistingAsync(
                        _db, _tenant.TenantId, request.BranchId, k, ct);
                    storeByKey[k] = store;
                }
            }
            else
            {
                // Adjustments with no store id at either level share one branch-level resolution,
                // which ??= computes on first need.
                store = requestStore ??= await Stores.StoreDirectory.ResolveAsync(
                    _db, _tenant.TenantId, request.BranchId, storeId: null, ct);
            }
            parsed.Add((a, store));
        }
        var stores = parsed.Select(w => w.Store).Distinct().ToList();
        // Every distinct target store is locked before any stock rows are read. The flag is true
        // for stores that came from branch resolution rather than an explicit id.
        await Stores.StoreDirectory.LockInOrderAsync(
            _db, _tenant.TenantId, stores.Select(st => (st, !storeByKey.ContainsKey(st.StoreId))), ct);
        var storeIds = stores.Select(st => st.StoreId).ToList();

        // This query is tracked, unlike the others, because AdjustQuantity changes these rows and
        // SaveChangesAsync must persist them.
        var stocks = await _db.BranchStocks
            .Where(bs => bs.TenantId == _tenant.TenantId
                      && storeIds.Contains(bs.StoreId)
                      && itemIds.Contains(bs.InventoryItemId))
            .ToDictionaryAsync(bs => (bs.StoreId, bs.InventoryItemId), ct);

        var baseUomIds = itemsById.Values.Select(i => i.BaseUomId).Distinct().ToList();
        var unitsById = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => baseUomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);

        // Slice the count variance across the item's batch lots. Non-batch items never
        // read or write BatchStock.
        var batchItemIds = itemsById.Values
            .Where(BatchLedger.KeepsBatches).Select(i => i.Id).ToList();
        // When no item keeps batches, an empty lookup avoids the query. Only lots with remaining
        // quantity are loaded, and indexing a lookup with a missing key yields an empty sequence
        // rather than throwing.
        var batchesByKey = batchItemIds.Count == 0
            ? Array.Empty<BatchStock>().ToLookup(b => (b.StoreId, b.InventoryItemId))
            : (await _db.BatchStocks
                    .Where(b => b.TenantId == _tenant.TenantId
                             && storeIds.Contains(b.StoreId)
                             && batchItemIds.Contains(b.InventoryItemId)
                             && b.RemainingQuantity > 0)
                    .ToListAsync(ct))
                .ToLookup(b => (b.StoreId, b.InventoryItemId));

        // Serial-tracked items: preload the named serial records per store.
        var serialItemIds = itemsById.Values
            .Where(i => i.TrackingMode == "Serial").Select(i => i.Id).ToList();
        var serialsByStore = new Dictionary<Guid, List<SerialNumberRecord>>();
        foreach (var store in stores)
        {
            // Adjustments with a null serial list add nothing here, and the same number named
            // twice for one store is loaded once.
            var numbers = parsed
                .Where(w => w.Store.StoreId == store.StoreId
                    && serialItemIds.Contains(w.Adj.InventoryItemId)
                    && w.Adj.SerialNumbers != null)
                .SelectMany(w => w.Adj.SerialNumbers!)
                .Distinct().ToList();
            serialsByStore[store.StoreId] = await SerialLedger.PreloadNamedAsync(
                _db, _tenant.TenantId, store, serialItemIds, numbers, ct);
        }

        var movements = new List<StockMovementDto>();

        foreach (var (adj, store) in parsed)
        {
            if (!itemsById.TryGetValue(adj.InventoryItemId, out var item))
                throw new NotFoundException(nameof(InventoryItem), adj.InventoryItemId);

            // A missing BranchStock row for a reconciliation target is a configuration error.
            if (!stocks.TryGetValue((store.StoreId, adj.InventoryItemId), out var stock))
                throw new NotFoundException(nameof(BranchStock), $"{adj.InventoryItemId}/{store.StoreId}");

            // Example: a count of 8 against a stock of 10 gives -2, a shortage; a count of 12
            // gives +2, a surplus.
            var variance = adj.PhysicalCount - stock.CurrentStock;
            // Differences below this tolerance are treated as zero, so no movement, batch or
            // serial change is made.
            if (Math.Abs(variance) < 0.0001m)
                continue; // no-op

            if (!unitsById.TryGetValue(item.BaseUomId, out var baseUnit))
                throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);

            // Validate S/N list against allocation markers (res/park/sold).
            var namedPlans = SerialLedger.ForCountVariance(
                item, store, variance, adj.SerialNumbers, serialsByStore[store.StoreId]);

            // Becomes the id of the first movement and is passed to any new adjustment lot, which
            // ties the lot to this group.
            var groupId = Guid.NewGuid();
            var batchSlices = new List<BatchLedger.LotSlice>();
            BatchStock? createdBatch = null;
            if (BatchLedger.KeepsBatches(item))
            {
                if (variance < 0)
                {
                    // Remove and Slices take the positive shortage, so a variance of -3 asks for 3
                    // units from this store's open lots.
                    batchSlices = BatchLedger.Slices(
                        BatchLedger.Remove(item,
                            batchesByKey[(store.StoreId, item.Id)], -variance, stock.CostPrice).Allocations,
                        -variance);
                }
                else
                {
                    createdBatch = BatchLedger.CreateAdjustmentBatch(
                        _tenant.TenantId, item.Id, store, groupId, variance, stock.CostPrice);
                    BatchLedger.SettleDeficit(createdBatch, stock.CurrentStock, variance);
                    _db.BatchStocks.Add(createdBatch);
                }
            }

            // With zero or one slice, a single movement carries the whole variance. With several
            // slices, each one becomes a negative movement, so slices of 3 and 2 for a variance of
            // -5 give -3 and -2.
            var slices = batchSlices.Count <= 1
                ? new List<(decimal Qty, BatchStock? Batch)>
                    { (variance, batchSlices.Count == 1 ? batchSlices[0].Batch : null) }
                : batchSlices.Select(sl => (-sl.Quantity, sl.Batch)).ToList();

            var created = new List<StockMovement>();
            foreach (var (qty, batch) in slices)
            {
                // For a surplus the slice batch is null, so the batch id and number fall back to
                // the newly created lot. Its expiry date stays null.
                created.Add(StockMovement.CreateAdjustment(
                    _tenant.TenantId,
                    store,
                    adj.InventoryItemId,
                    qty,
                    item.BaseUomId,
                    qty,
                    BatchLedger.SliceCost(item, batch, stock.CostPrice),
                    _tenant.UserId,
                    ReconciliationReasonCode,
                    ReconciliationReasonCode,
                    batchStockId: batch?.Id ?? createdBatch?.Id,
                    batchNumber: batch?.BatchNumber ?? createdBatch?.BatchNumber,
                    expiryDate: batch?.ExpiryDate));
            }
            // Overwriting the first movement's id with groupId lets the serial update and the
            // returned DTO refer to the same id used for the new lot.
            created[0].Id = groupId;
            var headline = created[0];
            _db.StockMovements.AddRange(created);

            // Runs after the headline id is set, because that id is what the serial changes are
            // linked to.
            SerialLedger.ApplyCountVariance(namedPlans, variance, headline.Id);

            // Changes the tracked stock row in memory; the change is saved together with the
            // movements below.
            stock.AdjustQuantity(variance);
            movements.Add(new StockMovementDto(
                headline.Id, headline.InventoryItemId, item.NameAr, headline.BranchId,
                headline.Type, variance, baseUnit.Name,
                variance, headline.CostPerUnit, headline.Reason,
                headline.CreatedByUserId, headline.CreatedAt));
        }

        // A save happens only when at least one adjustment had a non-zero variance. Lots,
        // movements and stock changes are added only on that path.
        if (movements.Count > 0)
        {
            await _db.SaveChangesAsync(ct);
        }

        // Commits only after the save succeeds, so an exception anywhere above leaves the
        // transaction uncommitted.
        if (tx is not null) await tx.CommitAsync(ct);

        _logger.LogInformation("Reconciliation applied: {Count} adjustments created", movements.Count);
        return movements;
    }
}
