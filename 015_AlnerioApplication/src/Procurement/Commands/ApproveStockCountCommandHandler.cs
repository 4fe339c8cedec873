/*
 * Approves a submitted stock count for the current tenant and turns each counted variance into
 * stock changes. The handler loads the count with its lines, opens or joins a store transaction
 * and resolves the store. It then claims the count with a status-guarded update before touching
 * any stock. For each line with a non-zero variance it adjusts batches for batch-kept items,
 * records adjustment movements, applies serial changes, and updates or creates the store's stock
 * row. The count is then approved and saved in one call, the transaction is committed when one was
 * returned, and a DTO is built from the saved state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

public class ApproveStockCountCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ApproveStockCountCommandHandler> logger)
    : IRequestHandler<ApproveStockCountCommand, StockCountDto>
{
    public async Task<StockCountDto> Handle(ApproveStockCountCommand request, CancellationToken ct)
    {
        logger.LogInformation("Approving stock count {CountId}", request.StockCountId);

        // The tenant filter makes another tenant's count raise NotFoundException exactly like a
        // missing id.
        var count = await db.StockCounts
            .Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == request.StockCountId && c.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Domain.Procurement.Aggregates.StockCount), request.StockCountId);

        // If any later step throws, the transaction is disposed without reaching the commit after
        // SaveChangesAsync.
        await using var transaction = await StoreTransactions.BeginOrJoinAsync(db, ct);

        var store = await StoreDirectory.ResolveForWriteAsync(db, tenant.TenantId, count.BranchId, count.StoreId, ct);

        // Atomic guard: concurrent approvals would otherwise double-adjust
        // stock. The no-op UPDATE takes the count's row lock, so two
        // approvals of the same count can no longer both pass the
        // submitted check.
        var claimed = await db.StockCounts
            .Where(c => c.Id == count.Id && c.TenantId == tenant.TenantId && c.Status == "Submitted")
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Status, c => c.Status), ct);
        // Zero rows means the count was not in Submitted status when the update ran, for example
        // because another approval had already committed its Approve.
        if (claimed == 0)
            throw new DomainException("COUNT_NOT_SUBMITTED", "Only submitted counts can be approved.");

        // Only non-zero variances change stock; a count without variances skips this block and is
        // still approved.
        var varianceLines = count.Lines.Where(l => l.VarianceQuantity != 0).ToList();
        if (varianceLines.Count > 0)
        {
            // Distinct because several lines may name the same item, which keeps the preload
            // queries small.
            var itemIds = varianceLines.Select(l => l.InventoryItemId).Distinct().ToList();

            // Preload everything the count touches in one pass each, then
            // read the loop's working set from memory.
            var items = await db.InventoryItems
                .Where(i => itemIds.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, ct);
            // Stock rows are matched by the resolved store rather than by the count's branch.
            var stocks = await db.BranchStocks
                .Where(bs => bs.StoreId == store.StoreId && itemIds.Contains(bs.InventoryItemId) && bs.TenantId == tenant.TenantId)
                .ToListAsync(ct);

            // Only batches with remaining quantity are loaded; the lookup yields an empty sequence
            // for an item with none, so indexing it later never fails.
            var batchItemIds = items.Values.Where(BatchLedger.KeepsBatches).Select(i => i.Id).ToList();
            var batchesByItem = batchItemIds.Count > 0
                ? (await db.BatchStocks
                    .Where(b => b.TenantId == tenant.TenantId && b.StoreId == store.StoreId
                                && batchItemIds.Contains(b.InventoryItemId) && b.RemainingQuantity > 0)
                    .ToListAsync(ct)).ToLookup(b => b.InventoryItemId)
                : Array.Empty<BatchStock>().ToLookup(b => b.InventoryItemId);

            var serialItemIds = items.Values.Where(i => i.TrackingMode == "Serial").Select(i => i.Id).ToList();

            // Everything the count pointed at by name, across ALL lines, in one
            // read.
            var namedForCount = (request.MissingSerials ?? new Dictionary<Guid, List<string>>())
                .Where(kv => serialItemIds.Contains(kv.Key))
                .SelectMany(kv => kv.Value)
                .Distinct()
                .ToList();
            // Names given for items that are not serial-tracked are dropped by the filter above
            // and never reach this preload.
            var serialsForCount = await SerialLedger.PreloadNamedAsync(
                db, tenant.TenantId, store, serialItemIds, namedForCount, ct);

            foreach (var line in varianceLines)
            {
                // An item missing from the preload aborts the whole approval, since nothing has
                // been saved yet.
                if (!items.TryGetValue(line.InventoryItemId, out var item))
                    throw new NotFoundException(nameof(Domain.Inventory.Aggregates.InventoryItem), line.InventoryItemId);

                var stock = stocks.FirstOrDefault(bs => bs.InventoryItemId == line.InventoryItemId);

                var transactionGroupId = Guid.NewGuid();
                // An existing stock row's cost price wins; only a store with no row for the item
                // asks NewStockRowCost.
                var recomputedCost = stock?.CostPrice ?? await NewStockRowCost.ForAsync(
                    db, tenant.TenantId, store, line.InventoryItemId, ct);
                var slices = new List<BatchLedger.LotSlice>();
                BatchStock? createdBatch = null;

                if (BatchLedger.KeepsBatches(item))
                {
                    if (line.VarianceQuantity < 0)
                    {
                        // A negative variance drains batches by its absolute value, e.g. a
                        // variance of -5 removes 5 units.
                        var (drain, _) = BatchLedger.Remove(item, batchesByItem[item.Id], -line.VarianceQuantity, recomputedCost);
                        slices = BatchLedger.Slices(drain, -line.VarianceQuantity);
                    }
                    else
                    {
                        // A positive variance becomes one new adjustment batch, settled against
                        // the current stock, which is 0 when no row exists.
                        createdBatch = BatchLedger.CreateAdjustmentBatch(
                            tenant.TenantId, item.Id, store, transactionGroupId, line.VarianceQuantity, recomputedCost);
                        BatchLedger.SettleDeficit(createdBatch, stock?.CurrentStock ?? 0, line.VarianceQuantity);
                        db.BatchStocks.Add(createdBatch);
                    }
                }

                // One movement per drained batch, a single one for
                // everything else.
                var movementSlices = slices.Count > 1
                    ? slices.Select(sl => (DeltaQuantity: -sl.Quantity, Batch: (BatchStock?)sl.Batch)).ToList()
                    : [(line.VarianceQuantity, slices.Count == 1 ? slices[0].Batch : null)];
                // Example: a variance of -5 drained as 3 and 2 from two batches gives movements of
                // -3 and -2; a single slice or a positive variance gives one movement for the full
                // variance, with the created batch filled in through the fallbacks.
                var movements = new List<StockMovement>();
                foreach (var (deltaQuantity, batch) in movementSlices)
                {
                    movements.Add(StockMovement.CreateAdjustment(
                        tenant.TenantId, store, line.InventoryItemId,
                        deltaQuantity, item.BaseUomId, deltaQuantity,
                        BatchLedger.SliceCost(item, batch, recomputedCost),
                        tenant.UserId, count.CountNumber, "StockCount", count.Id,
                        batchStockId: batch?.Id ?? createdBatch?.Id,
                        batchNumber: batch?.BatchNumber ?? createdBatch?.BatchNumber,
                        expiryDate: batch?.ExpiryDate));
                }
                // The first movement takes the group id, and its id is the one passed to the
                // serial ledger below.
                movements[0].Id = transactionGroupId;
                var movement = movements[0];
                db.StockMovements.AddRange(movements);

                SerialLedger.ApplyCountVariance(
                    SerialLedger.ForCountVariance(
                        item, store, line.VarianceQuantity,
                        request.MissingSerials?.GetValueOrDefault(line.InventoryItemId),
                        serialsForCount),
                    line.VarianceQuantity, movement.Id);

                // A missing row is created with the variance as its starting quantity, e.g. a
                // variance of +4 creates a row holding 4.
                if (stock != null)
                    stock.AdjustQuantity(line.VarianceQuantity);
                else
                {
                    var newStock = BranchStock.Create(tenant.TenantId, store, line.InventoryItemId, line.VarianceQuantity, recomputedCost);
                    db.BranchStocks.Add(newStock);
                }
            }
        }

        // Approval comes after every adjustment so that everything is persisted by the single
        // SaveChangesAsync call.
        count.Approve(tenant.UserId);
        await db.SaveChangesAsync(ct);
        if (transaction != null) await transaction.CommitAsync(ct);

        logger.LogInformation("Stock count {CountId} approved with {VarianceCount} variance adjustments",
            count.Id, varianceLines.Count);

        // The DTO is built after saving, so it reflects the approved state.
        return await StockCountDtoMapper.BuildDto(db, count, ct);
    }
}
