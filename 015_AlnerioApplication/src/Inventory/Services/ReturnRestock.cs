using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Helpers for restocking a customer return into its origin branch's own bins.
///
/// Returned units go back into the lots the ticket's sale drew them from, the
/// lot the return names first, so they keep their manufacturer lot number and
/// a recall by that number still finds them. What no sold lot accounts for is
/// restocked into a new lot of its own.
/// </summary>
public static class ReturnRestock
{
    /// <summary>
    /// Reference type marking a stock movement as a customer return.
    /// </summary>
    public const string ReferenceType = "CustomerReturn";

    /// <summary>A part of the sold quantity still to be restocked, with the lot it was sold from.</summary>
    private sealed record Slice(
        string BatchNumber,
        DateTime? Expiry,
        string? LotNumber,
        string? Maker,
        string? Origin,
        decimal Quantity,
        decimal Cost);

    /// <summary>
    /// The quantities of the item the return's ticket sold, lot by lot, since
    /// the ticket was last reversed, less what earlier returns already put
    /// back. The lot the return names comes first.
    /// </summary>
    private static async Task<List<Slice>> SlicesAsync(
        ITenantDbContext db, Guid tenantId, CustomerReturn r, InventoryItem item,
        ILogger logger, CancellationToken ct)
    {
        // Only the deductions made since the ticket was last reversed still
        // stand; the reversal already handed back everything before it.
        var lastReversalAt = await db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.ReferenceType == "Ticket"
                && m.ReferenceId == r.TicketId && m.Type == "SaleReversal")
            .MaxAsync(m => (DateTime?)m.CreatedAt, ct);

        var acknowledged = await db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.ReferenceType == "Ticket"
                && m.ReferenceId == r.TicketId && m.Type == "SaleDeduction"
                && m.InventoryItemId == item.Id && m.BatchNumber != null
                && (lastReversalAt == null || m.CreatedAt > lastReversalAt))
            .OrderBy(m => m.CreatedAt).ThenBy(m => m.Id)
            .Select(m => new { m.BatchStockId, m.BatchNumber, m.ExpiryDate, Quantity = -m.QuantityInBaseUnit, m.CostPerUnit })
            .ToListAsync(ct);

        // Without a standing deduction there is no sold lot to return into, and every unit falls
        // through to a new lot in ToLotsAsync.
        if (acknowledged.Count == 0)
            return [];

        var batches = acknowledged.Select(s => s.BatchStockId)
            .Where(b => b.HasValue).Select(b => b!.Value).Distinct().ToList();
        var lotsById = batches.Count == 0
            ? new Dictionary<Guid, BatchStock>()
            : await db.BatchStocks.AsNoTracking()
                .Where(b => batches.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        var done = await ReturnedByOriginAsync(db, tenantId, r, item, ct);
        var slices = new List<Slice>();
        foreach (var sale in acknowledged)
        {
            var key = sale.BatchNumber!;
            var lot = sale.BatchStockId is { } id ? lotsById.GetValueOrDefault(id) : null;
            var covered = done.GetValueOrDefault(key);
            var part = Math.Min(sale.Quantity, covered);
            // Earlier returns are consumed against sales in the order sold, so two sales from one
            // lot share a single restocked total. For example, sales of 3 and 2 from one lot with
            // 4 already returned leave 0 and 1 to restock.
            done[key] = covered - part;
            var left = sale.Quantity - part;
            if (left <= 0)
                continue;
            if (lot == null)
                logger.LogWarning(
                    "Customer return {ReturnId} of ticket {TicketId}: batch {BatchNumber} has no lot row; "
                    + "restocked without its manufacturer lot number, so a recall by that number will miss these units",
                    r.Id, r.TicketId, sale.BatchNumber);
            // Negative deduction costs are clamped to zero so they cannot pull the re-averaged
            // branch cost down.
            slices.Add(new Slice(key, sale.ExpiryDate, lot?.LotNumber, lot?.ManufacturerName,
                lot?.OriginBatchNumber, left, Math.Max(0, sale.CostPerUnit)));
        }

        var named = string.IsNullOrWhiteSpace(r.OriginalBatchNumber) ? null : r.OriginalBatchNumber;
        // Putting the named lot first means that when the return is smaller than what is left, its
        // units are restocked there before any other lot.
        return named == null
            ? slices
            : [.. slices.Where(s => s.BatchNumber == named)
                   , .. slices.Where(s => s.BatchNumber != named)];
    }

    /// <summary>
    /// Units that earlier processed, restockable returns of the same ticket
    /// and item already put back, keyed by the lot they were sold from. A
    /// <c>RET-</c> column opened for such a return counts under the lot it
    /// recorded as its origin; anything else counts under its own batch number.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> ReturnedByOriginAsync(
        ITenantDbContext db, Guid tenantId, CustomerReturn r, InventoryItem item, CancellationToken ct)
    {
        // Only processed, restockable returns count; others never put units back, and the current
        // return is excluded so it does not offset itself.
        var priorIds = await db.CustomerReturns.AsNoTracking()
            .Where(x => x.TicketId == r.TicketId && x.InventoryItemId == item.Id
                && x.Id != r.Id && x.IsRestockable && x.Status == "Processed")
            .Select(x => x.Id)
            .ToListAsync(ct);
        var done = new Dictionary<string, decimal>(StringComparer.Ordinal);
        if (priorIds.Count == 0)
            return done;
        var mine = await db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId
                && m.ReferenceType == ReferenceType && m.ReferenceId != null
                && priorIds.Contains(m.ReferenceId.Value)
                && m.BatchNumber != null)
            .Select(m => new { m.Id, m.BatchStockId, m.BatchNumber, m.QuantityInBaseUnit })
            .ToListAsync(ct);
        if (mine.Count == 0)
            return done;
        var ids = mine.Select(x => x.Id).ToList();
        var origins = await db.BatchStocks.AsNoTracking()
            .Where(b => b.OriginBatchNumber != null && ids.Contains(b.ReceivedMovementId))
            .Select(b => new { b.ReceivedMovementId, b.BatchNumber, Origin = b.OriginBatchNumber })
            .ToListAsync(ct);
        foreach (var row in mine)
        {
            // A RET- column opened by PutAsync or by an unplaced remainder takes the id of the
            // movement that filled it, so matching both id and name finds the lot it was restocked
            // beside; without a match the units count under the movement's own batch number.
            var origin = origins.FirstOrDefault(o =>
                o.ReceivedMovementId == row.Id && o.BatchNumber == $"RET-{row.Id:N}")?.Origin
                ?? row.BatchNumber!;
            done[origin] = done.GetValueOrDefault(origin) + row.QuantityInBaseUnit;
        }
        return done;
    }

    /// <summary>
    /// Puts returned units back into one branch's own lots, one movement per
    /// lot, each priced at the cost its sale deducted the units at. What stock
    /// was short of is covered first at the branch cost, and what no sold lot
    /// accounts for goes into a new lot at the branch cost. The branch cost is
    /// then re-averaged over the units put into lots.
    /// </summary>
    public static async Task<List<StockMovement>> ToLotsAsync(
        ITenantDbContext db, Guid tenantId, Guid userId, CustomerReturn r,
        InventoryItem item, BranchStock branchStock, StoreRef store, decimal baseQuantity,
        ILogger logger, CancellationToken ct)
    {
        var into = store.Require();
        // A negative branch cost is clamped to zero before it prices any restocked unit.
        var average = Math.Max(0, branchStock.CostPrice);
        var movements = new List<StockMovement>();
        var value = 0m;

        // Units that cover a negative on-hand balance fill a gap no lot records, so they are
        // booked at the branch cost and never reach a lot.
        var deficit = BatchLedger.DeficitCovered(branchStock.CurrentStock, baseQuantity);
        if (deficit > 0)
            movements.Add(Movement(tenantId, userId, r, into, item, deficit, average));

        var left = baseQuantity - deficit;
        if (left > 0)
        {
            foreach (var slice in await SlicesAsync(db, tenantId, r, item, logger, ct))
            {
                if (left <= 0)
                    break;
                var take = Math.Min(left, slice.Quantity);
                // A slice is never zero or negative because SlicesAsync drops those, but the guard
                // keeps a bad slice from adding a movement.
                if (take <= 0)
                    continue;
                movements.Add(await PutAsync(db, tenantId, userId, r, item, into, slice, take, ct));
                value += take * slice.Cost;
                left -= take;
            }
        }

        // What is left over after all slices, through an unlinked line or returns exceeding the
        // standing sale, goes into a new lot.
        if (left > 0)
        {
            // An unlinked line, or a producer that recorded no lot number: the
            // units still have to go back, there is just no origin row to put
            // them in. The order line's own expiry is what it was sold on.
            var expiry = await db.OrderLines.AsNoTracking().Where(l => l.Id == r.OrderLineId)
                .Select(l => l.BatchExpiryDate).FirstOrDefaultAsync(ct);
            var anonymous = Guid.NewGuid();
            var orphan = BatchStock.Create(tenantId, item.Id, into, $"RET-{anonymous:N}", expiry,
                anonymous, left, average);
            db.BatchStocks.Add(orphan);
            var movement = Movement(tenantId, userId, r, into, item, left, average, null,
                orphan.BatchNumber, expiry);
            // The movement shares the lot's id, which is how ReturnedByOriginAsync later finds a
            // RET- lot from the movement that filled it.
            movement.Id = anonymous;
            movements.Add(movement);
            value += left * average;
        }

        // The branch cost is blended over the units put into lots; the units
        // that covered the deficit join at the cost the branch already has.
        var onHand = baseQuantity - deficit;
        if (onHand > 0)
            branchStock.SetCostPrice(InventoryCalculations.WeightedAverageCost(
                branchStock.CurrentStock + deficit, branchStock.CostPrice, onHand, value / onHand));

        // Movements are only added to the context here; saving is left to the caller.
        db.StockMovements.AddRange(movements);
        return movements;
    }

    /// <summary>
    /// Whether a restocked return may be added to an existing lot. An expiry
    /// date only has to match when both sides have one and the lot still holds
    /// units, and a lot number or maker only has to match when both sides have
    /// one. A returned unit of <b>another lot</b> is never folded into an
    /// existing column; its number is what a recall matches it by.
    /// </summary>
    public static bool CanMerge(BatchStock destination, DateTime? expiry,
        string? lotNumber, string? maker)
        => (destination.ExpiryDate is null || destination.RemainingQuantity == 0m || expiry is null
                || destination.ExpiryDate.Value.Date == expiry.Value.Date)
            && (destination.LotNumber == null || lotNumber == null || destination.LotNumber == lotNumber)
            && (destination.ManufacturerName == null || maker == null || destination.ManufacturerName == maker);

    private static async Task<StockMovement> PutAsync(
        ITenantDbContext db, Guid tenantId, Guid userId, CustomerReturn r, InventoryItem item,
        StoreRef store, Slice slice, decimal quantity, CancellationToken ct)
    {
        var existing = await BatchLedger.FindLotAsync(
            db, tenantId, store, item.Id, slice.BatchNumber, ct);
        if (existing is not null && CanMerge(existing, slice.Expiry, slice.LotNumber, slice.Maker))
        {
            existing.Receive(quantity, slice.Cost, slice.Expiry);
            // Only blanks are filled; a value the lot already holds is never overwritten, since
            // CanMerge allowed the merge only when the two agree or one side is blank.
            existing.LotNumber ??= slice.LotNumber;
            existing.ManufacturerName ??= slice.Maker;
            return Movement(tenantId, userId, r, store, item, quantity, slice.Cost, existing.Id,
                existing.BatchNumber, existing.ExpiryDate);
        }
        var id = Guid.NewGuid();
        // A lot of the same number exists but differs in expiry, lot number or maker, so the units
        // get their own RET- column rather than being folded in.
        var divergent = existing is not null;
        var row = BatchStock.Create(tenantId, item.Id, store,
            divergent ? $"RET-{id:N}" : slice.BatchNumber, slice.Expiry, id, quantity, slice.Cost);
        row.LotNumber = slice.LotNumber;
        row.ManufacturerName = slice.Maker;
        // A <c>RET-</c> column opened beside a lot it could not merge into
        // records that lot's number as its origin.
        row.RecordOrigin(divergent ? slice.BatchNumber : slice.Origin);
        db.BatchStocks.Add(row);
        var batch = Movement(tenantId, userId, r, store, item, quantity, slice.Cost,
            null, row.BatchNumber, row.ExpiryDate);
        batch.Id = id;
        return batch;
    }

    private static StockMovement Movement(
        Guid tenantId, Guid userId, CustomerReturn r, StoreRef store,
        InventoryItem item, decimal quantity, decimal cost, Guid? lotId = null,
        string? batchNumber = null, DateTime? expiry = null)
        => StockMovement.CreateReceive(tenantId, store, item.Id, quantity, item.BaseUomId,
            quantity, cost, userId, batchNumber, expiry, lotId,
            ReferenceType, r.Id);
}
