using System.Runtime.InteropServices;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Deducts inventory stock for the order lines of a closed ticket.
/// </summary>
public static class InventoryDeductionService
{
    /// <summary>
    /// Deducts stock for all order lines of a closed ticket.
    /// Creates StockMovement records with type SaleDeduction (outbound).
    /// </summary>
    public static async Task DeductForTicketAsync(
        Guid tenantId,
        Guid branchId,
        Guid ticketId,
        Guid userId,
        ITenantDbContext db,
        ILogger logger,
        CancellationToken ct,
        TimeProvider? clock = null)
    {
        // Check if Inventory feature is enabled for this tenant
        var inventoryEnabled = await db.FeatureFlags
            .AsNoTracking()
            .Where(f => f.TenantId == tenantId && f.FeatureName == "Inventory")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);

        // A missing flag row reads as false, so deduction is skipped.
        if (!inventoryEnabled)
        {
            logger.LogDebug(
                "Inventory feature disabled for tenant {TenantId}, skipping deduction for ticket {TicketId}",
                tenantId, ticketId);
            return;
        }

        // Verify the ticket is closed to prevent premature deduction from dine-in tickets
        var ticketClosed = await db.Tickets
            .AsNoTracking()
            .AnyAsync(t =>
                t.Id == ticketId &&
                t.TenantId == tenantId &&
                t.BranchId == branchId &&
                t.State == "Closed",
                ct);

        // A ticket of another tenant or branch counts as not closed, and so throws.
        if (!ticketClosed)
        {
            throw new Alnerio.Domain.Common.DomainException(
                "INVENTORY_TICKET_NOT_CLOSED",
                "Inventory deduction requires a closed ticket.");
        }

        // The business date the deduction is attributed to. The calendar is loaded
        // LAZILY — only when this ticket actually has batch lines to deduct. Loading it
        // unconditionally would fail the common spare-part/accessory sale on a tenant
        // without the Inventory module (no calendar table) or with a misconfigured timezone.
        DateOnly? businessToday = null;

        // Idempotency guard: skip if stock was already deducted for this ticket
        var hasExisting = await HasLiveDeductionAsync(db, tenantId, ticketId, ct);

        if (hasExisting)
        {
            logger.LogWarning(
                "Stock already deducted for ticket {TicketId}, skipping",
                ticketId);
            return;
        }

        // Load order lines.
        var orderLines = await db.OrderLines
            .Where(o => o.TicketId == ticketId && o.State != "Voided" && o.State != "Cancelled")
            .ToListAsync(ct);

        if (orderLines.Count == 0)
        {
            logger.LogDebug(
                "No active order lines for ticket {TicketId}, skipping deduction",
                ticketId);
            return;
        }

        // Expand combo lines into their components before deduction — the ticket keeps
        // the combo line as the decision record; ONLY the stock effect expands. A combo
        // consumes no stock of its own (it is not a stocked item), so without this the
        // ticket would deduct nothing.
        var drawPlan = await TicketItemDraws.ResolveAsync(
            db, tenantId,
            orderLines.Select(o => new TicketItemDraws.LineRef(o.Id, o.ProductId, o.Quantity)).ToList(),
            logger, ct);

        var orderLineById = orderLines.ToDictionary(o => o.Id);

        // Group order lines by product, and resolve each product to its inventory
        // item. A product WITHOUT an item (the catalog never requires one) has
        // nothing to deduct — and must not fail the whole ticket.
        var itemQuantities = new Dictionary<Guid, decimal>();
        var serialLinesByItem = new Dictionary<Guid, List<(OrderLine Line, string Serial, decimal Quantity)>>();
        var quantityLinesByItem = new Dictionary<Guid, List<(OrderLine Line, decimal Quantity)>>();
        var allLinesByItem = new Dictionary<Guid, List<(OrderLine Line, decimal Quantity)>>();

        var itemsById = new Dictionary<Guid, InventoryItem>();
        foreach (var draw in drawPlan)
        {
            var orderLine = orderLineById[draw.OrderLineId];
            var item = draw.Item;
            var itemId = item.Id;
            var quantity = draw.BaseQuantity;

            itemsById[itemId] = item;
            // The unit factor is recorded only when the draw gives a positive direct factor.
            if (draw.DirectFactor is { } unitFactor && unitFactor > 0)
                orderLine.RecordDrawnUnitFactor(unitFactor);
            // Several lines or combo components that draw the same item add up to one total per
            // item.
            itemQuantities[itemId] = itemQuantities.GetValueOrDefault(itemId) + quantity;

            if (!allLinesByItem.TryGetValue(itemId, out var allList))
            {
                allLinesByItem[itemId] = allList = [];
            }
            allList.Add((orderLine, quantity));
            if (item.TrackingMode == "Serial" && !string.IsNullOrEmpty(orderLine.SerialNumber))
            {
                if (!serialLinesByItem.ContainsKey(itemId))
                {
                    serialLinesByItem[itemId] = [];
                }

                serialLinesByItem[itemId].Add((orderLine, orderLine.SerialNumber, quantity));
            }

            // An item can be both serial-tracked and batch-kept. The serial branch below runs
            // first and does not reach batch handling.
            if (BatchLedger.KeepsBatches(item))
            {
                if (!quantityLinesByItem.ContainsKey(itemId))
                {
                    quantityLinesByItem[itemId] = [];
                }
                quantityLinesByItem[itemId].Add((orderLine, quantity));
            }
        }

        // Every draw adds an entry here, so this is empty only when the draw plan is.
        if (itemQuantities.Count == 0)
        {
            logger.LogDebug(
                "No deductions calculated for ticket {TicketId}",
                ticketId);
            return;
        }

        // Selling is intake in reverse — in the business's selling store.
        var store = await StoreDirectory.ResolveSellingForWriteAsync(
            db, tenantId, branchId, ct);

        // Load balances, FIFO batch pools, and serial pools strictly for the resolved
        // store. Explicit serial lines that do not belong to this store remain nonzero
        // and become out-of-store skips below; they must not consume another store's
        // stock or falsely trip "not enough available serials".
        var deductionItemIds = itemQuantities.Keys.ToList();
        var stockByItem = (await db.BranchStocks
            .Where(bs =>
                bs.TenantId == tenantId &&
                bs.StoreId == store.StoreId &&
                deductionItemIds.Contains(bs.InventoryItemId))
            .ToListAsync(ct))
            .ToDictionary(bs => bs.InventoryItemId);

        // Items with no balance row at this store get one created, so every deducted item has a
        // row to adjust and a CostPrice to read.
        foreach (var itemId in deductionItemIds.Where(id =>
                     !stockByItem.ContainsKey(id) && itemsById.ContainsKey(id)))
            stockByItem[itemId] = await BatchLedger.GetOrCreateStockAsync(
                db, tenantId, store, itemId, ct);

        var fifoFefoItemIds = itemQuantities.Keys
            .Where(id => itemsById.TryGetValue(id, out var it) && BatchLedger.KeepsBatches(it))
            .ToList();
        Dictionary<Guid, List<BatchStock>> fifoFefoBatchesByItem = new();
        // Active recalls block selling an affected lot — resolved once per ticket.
        var recalledLots = new HashSet<string>();
        if (fifoFefoItemIds.Count > 0)
        {
            var batchStocks = await db.BatchStocks
                .Where(bs =>
                    bs.TenantId == tenantId &&
                    bs.StoreId == store.StoreId &&
                    fifoFefoItemIds.Contains(bs.InventoryItemId) &&
                    bs.RemainingQuantity > 0)
                .ToListAsync(ct);
            // Recalled lots are loaded only when batch items exist. Otherwise the set stays empty.
            recalledLots = await BatchLedger.ActiveRecallLotsAsync(db, tenantId, ct);
            fifoFefoBatchesByItem = batchStocks
                .GroupBy(bs => bs.InventoryItemId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        // Available serials per serial-tracked item at the selling store, oldest first.
        var serialItemIds = itemQuantities.Keys
            .Where(id => itemsById.TryGetValue(id, out var it) && it.TrackingMode == "Serial")
            .ToList();
        Dictionary<Guid, List<SerialNumberRecord>> serialsByItem = new();
        if (serialItemIds.Count > 0)
        {
            var serials = await db.SerialNumbers
                .Where(s =>
                    s.TenantId == tenantId &&
                    s.StoreId == store.StoreId &&
                    serialItemIds.Contains(s.InventoryItemId) &&
                    s.Status == "Available")
                .OrderBy(s => s.CreatedAt)
                .ToListAsync(ct);

            serialsByItem = serials
                .GroupBy(s => s.InventoryItemId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        // Track movements and stock updates
        var movements = new List<StockMovement>();
        var stockUpdates = new List<(BranchStock BranchStock, decimal Quantity)>();
        var markedSerials = new List<(SerialNumberRecord Serial, Guid SaleMovementId)>();
        var strandedSerials = new List<(OrderLine Line, Guid ItemId, string Serial)>();

        // Per-item cost beds: every deducted (quantity, unit-cost) slice in order of
        // consumption — an item drawn across several batches/serials has several costs.
        var costSlices = new Dictionary<Guid, List<(decimal Quantity, decimal UnitCost)>>();

        foreach (var kv in itemQuantities)
        {
            var itemId = kv.Key;
            var quantity = kv.Value;

            // Every key comes from itemsById, so this skip only guards the lookup.
            if (!itemsById.TryGetValue(itemId, out var item))
                continue; // Deleted between query and here (under concurrency)

            if (item.TrackingMode == "Serial")
            {
                // Prefer the serials the cashier ACTUALLY scanned on each line. FIFO is
                // only the FALLBACK for sales that scanned fewer serials than the
                // quantity implies — never for an explicit serial: deducting a
                // DIFFERENT unit is a stock lie that also erases a warranty someone
                // may have claimed. The candidate pool is the serials physically at the
                // SELLING store.
                var needed = (int)Math.Round(quantity, 0, MidpointRounding.AwayFromZero);
                var candidates = serialsByItem.GetValueOrDefault(itemId, []);
                // ToDictionary throws on a duplicate SerialNumber among the store's available
                // serials for one item.
                var bySerialNumber = candidates.ToDictionary(s => s.SerialNumber, s => s);

                var selected = new List<SerialNumberRecord>();
                var usedSerialNumbers = new HashSet<string>();
                var strandedQuantity = 0m;

                foreach (var (serialLine, serialNumber, serialQuantity) in serialLinesByItem.GetValueOrDefault(itemId, []))
                {
                    // Add fails for a serial that was already taken, so a second scan of the same
                    // unit on the ticket is stranded, not deducted twice.
                    if (bySerialNumber.TryGetValue(serialNumber, out var explicitSerial) &&
                        usedSerialNumbers.Add(serialNumber))
                    {
                        selected.Add(explicitSerial);
                        continue;
                    }

                    // The customer scanned a unit that is no longer at the SELLING store
                    // (another branch can already have sold it, or it is missing/malformed)
                    // or was scanned twice on the ticket. Inventory is authoritative and must
                    // neither consume a different available unit nor clamp another product's
                    // scanned serial. Count its exact units into the ordinary shortfall below.
                    strandedQuantity += serialQuantity;
                    strandedSerials.Add((serialLine, itemId, serialNumber));
                    logger.LogWarning(
                        "Explicit serial {SerialNumber} for item {ItemId} on ticket {TicketId} is not Available in selling store {StoreId}; the line is skipped",
                        serialNumber, itemId, ticketId, store.StoreId);
                }

                var explicitUnits = (int)Math.Round(strandedQuantity, 0, MidpointRounding.AwayFromZero);
                // Explicit serials found at the selling store are already in selected, and
                // stranded ones count here, so FIFO fills only the rest. Example: quantity 3, one
                // scanned serial available and one stranded gives needed 3, selected 1, stranded
                // 1, so missing is 1.
                var missing = needed - selected.Count - explicitUnits;
                if (missing > 0)
                {
                    var fallback = candidates
                        .Where(serial => !usedSerialNumbers.Contains(serial.SerialNumber))
                        .Take(missing)
                        .ToList();
                    selected.AddRange(fallback);
                }

                // The shortfall is logged and only the selected serials are deducted and counted
                // against the stock float.
                if (selected.Count < needed - explicitUnits)
                {
                    logger.LogWarning(
                        "Not enough available serials for item {ItemId} in store {StoreId}: needed {Needed}, found {Found}. Deducting available only.",
                        itemId, store.StoreId, needed - explicitUnits, selected.Count);
                }

                // Every serial unit costs the store's CostPrice, or zero when no stock row exists.
                var unitCost = stockByItem.TryGetValue(itemId, out var serialStock)
                    ? serialStock.CostPrice
                    : 0m;
                foreach (var serial in selected)
                {
                    var movement = StockMovement.CreateDeduction(
                        tenantId,
                        store,
                        itemId,
                        1m,
                        item.BaseUomId,
                        1m,
                        unitCost,
                        userId,
                        null,
                        "Ticket",
                        ticketId);
                    movements.Add(movement);
                    (CollectionsMarshal.GetValueRefOrAddDefault(costSlices, itemId, out _) ??= new()).Add((1m, unitCost));

                    // Link serial to movement for warranty tracking and reclamation eligibility
                    markedSerials.Add((serial, movement.Id));
                }

                if (stockByItem.TryGetValue(itemId, out var stockToUpdate))
                {
                    // A serial item reduces the float by the units actually selected, not by the
                    // sold quantity.
                    stockUpdates.Add((stockToUpdate, selected.Count));

                    if (stockToUpdate.CurrentStock - selected.Count < 0)
                    {
                        logger.LogWarning(
                            "Stock for serial item {ItemId} ({ItemName}) at branch {BranchId} went negative ({Stock}) after sale deduction from ticket {TicketId}",
                            itemId, item.NameEn, branchId, stockToUpdate.CurrentStock - selected.Count, ticketId);
                    }
                }

                continue;
            }

            // Batch-kept products deduct from whole batches (FIFO or FEFO, the
            // category's decision), and every batch the unit came from carries its own
            // cost into its own movement.
            if (BatchLedger.KeepsBatches(item))
            {
                var batches = fifoFefoBatchesByItem.GetValueOrDefault(itemId, []);
                // The calendar loads only on the first batch item and then the value is reused.
                // This keeps tickets without batch items clear of calendar failures.
                var today = businessToday ?? (businessToday = (await BusinessCalendar.LoadAsync(
                    db, tenantId, clock ?? TimeProvider.System, ct)).Today()).Value;
                var allocations = BatchSelector.SelectForSale(
                    batches, quantity, BatchLedger.PicksFifo(item), today, recalledLots);
                // SelectForSale can still return expired or recalled lots when sellable ones run
                // short. Such a sale is logged, not blocked.
                if (allocations.Any(a => !BatchSelector.IsSellable(a.Batch, today, recalledLots)))
                {
                    // Expiry and recalls are stock-control signals, never a price reason:
                    // the sale goes through and is only reported.
                    logger.LogWarning(
                        "Sale on ticket {TicketId} took item {ItemId} at branch {BranchId} from an expired or recalled lot: no sellable lot covered {Quantity}",
                        ticketId, itemId, branchId, quantity);
                }

                var fallbackCost = stockByItem.TryGetValue(itemId, out var floatStock)
                    ? floatStock.CostPrice
                    : 0m;
                // Per-batch costing: every lot records and deducts its OWN cost;
                // otherwise each lot records at the stock's average cost.
                var perBatchCost = BatchLedger.CostsByBatch(item);

                // Whatever no allocation covered is deducted below as one batchless movement at
                // the float cost. This keeps the movement total equal to the sold quantity.
                var remainder = quantity;   // sold with no batch behind it
                foreach (var allocation in allocations)
                {
                    var batchCost = perBatchCost ? allocation.Batch.CostPerUnit : fallbackCost;
                    movements.Add(StockMovement.CreateDeduction(
                        tenantId, store, itemId, allocation.Quantity, item.BaseUomId,
                        allocation.Quantity, batchCost, userId, allocation.Batch.Id,
                        "Ticket", ticketId,
                        allocation.Batch.BatchNumber, allocation.Batch.ExpiryDate));
                    (CollectionsMarshal.GetValueRefOrAddDefault(costSlices, itemId, out _) ??= new()).Add((allocation.Quantity, batchCost));
                    remainder -= allocation.Quantity;
                }

                if (remainder > 0)
                {
                    movements.Add(StockMovement.CreateDeduction(
                        tenantId, store, itemId, remainder, item.BaseUomId, remainder,
                        fallbackCost, userId, null, "Ticket", ticketId));
                    (CollectionsMarshal.GetValueRefOrAddDefault(costSlices, itemId, out _) ??= new()).Add((remainder, fallbackCost));
                }

                // Only the drawn batches leave the shelf: the rest stay selling.
                foreach (var allocation in allocations)
                    allocation.Batch.Deduct(allocation.Quantity);

                // Carry batch info onto each of this product's OrderLines, in order of
                // consumption: the first units drew the first allocation.
                if (allocations.Count > 0 && quantityLinesByItem.TryGetValue(itemId, out var all))
                {
                    var allocationIndex = 0;
                    // Lines are walked in the same order their units were allocated. Each line is
                    // tagged with the batch it starts drawing from.
                    var leftInAllocation = allocations[0].Quantity;

                    foreach (var (orderLine, lineQuantity) in all)
                    {
                        // When the allocations run out, the lines left (sold with no batch behind
                        // them) keep no batch info.
                        if (allocationIndex >= allocations.Count)
                        {
                            continue;
                        }

                        var allocation = allocations[allocationIndex];
                        orderLine.SetBatchInfo(allocation.Batch.BatchNumber, allocation.Batch.ExpiryDate);

                        // If a single order line consumed units from more than one batch,
                        // the line shows the first drawn batch; the movements still
                        // carry the full truth.
                        leftInAllocation -= lineQuantity;
                        // Skips every allocation this line used up. With "<= 0", a line that ends
                        // exactly on a batch boundary moves the next line to the next batch.
                        while (leftInAllocation <= 0 && allocationIndex + 1 < allocations.Count)
                        {
                            allocationIndex++;
                            leftInAllocation += allocations[allocationIndex].Quantity;
                        }
                    }
                }

                if (stockByItem.TryGetValue(itemId, out var batchStock))
                {
                    stockUpdates.Add((batchStock, quantity));

                    if (batchStock.CurrentStock - quantity < 0)
                    {
                        logger.LogWarning(
                            "Stock for item {ItemId} ({ItemName}) at branch {BranchId} went negative ({Stock}) after FIFO/FEFO sale deduction from ticket {TicketId}",
                            itemId, item.NameEn, branchId, batchStock.CurrentStock - quantity, ticketId);
                    }
                }
                continue;
            }

            // Any other product deducts purely from the stock float.
            var localUnitCost = stockByItem.TryGetValue(itemId, out var stock)
                ? stock.CostPrice
                : 0m;
            movements.Add(StockMovement.CreateDeduction(
                tenantId,
                store,
                itemId,
                quantity,
                item.BaseUomId,
                quantity,
                localUnitCost,
                userId,
                null,
                "Ticket",
                ticketId));
            (CollectionsMarshal.GetValueRefOrAddDefault(costSlices, itemId, out _) ??= new()).Add((quantity, localUnitCost));

            if (stockByItem.TryGetValue(itemId, out var stockToUpdateFifo))
            {
                stockUpdates.Add((stockToUpdateFifo, quantity));

                if (stockToUpdateFifo.CurrentStock - quantity < 0)
                {
                    logger.LogWarning(
                        "Stock for item {ItemId} ({ItemName}) at branch {BranchId} went negative ({Stock}) after sale deduction from ticket {TicketId}",
                        itemId, item.NameEn, branchId, stockToUpdateFifo.CurrentStock - quantity, ticketId);
                }
            }
        }

        // A stranded serial line deducted nothing, so it takes no cost slice either.
        foreach (var (strandedLine, strandedItemId, _) in strandedSerials)
        {
            // Stranded lines are dropped from the cost walk so they take no slice. Otherwise a
            // later line on the same item would be priced from the wrong bed.
            if (allLinesByItem.TryGetValue(strandedItemId, out var remainingLines))
            {
                remainingLines.RemoveAll(d => d.Line.Id == strandedLine.Id);
            }
        }

        // Save all movements
        foreach (var movement in movements)
        {
            // Movements are only added to the context here. Saving is left to the caller, so the
            // whole deduction persists or fails together.
            db.StockMovements.Add(movement);
        }

        // Apply stock updates
        foreach (var (obj, quantity) in stockUpdates)
        {
            // Quantities are subtracted as signed values, so stock can go negative. That case is
            // only logged above.
            obj.AdjustQuantity(-quantity);
        }

        // Mark serials as sold
        foreach (var (serial, movementId) in markedSerials)
        {
            // Each serial is linked to its own sale movement.
            serial.MarkSold(movementId);
        }

        // Final per-line cost: the sum of what the ticket actually deducted, so a line
        // is never stamped with cost it did not consume. A line split across several
        // batches carries the cost of EACH one — the movements all recorded it, so the
        // line must say the same.
        var consumed = new Dictionary<OrderLine, decimal>();
        foreach (var (itemId, lines) in allLinesByItem)
        {
            if (!costSlices.TryGetValue(itemId, out var beds) || beds.Count == 0)
                continue;

            // Slice by slice down the item's beds: a line drawn past one bed's end
            // draws the NEXT bed, not a repeat of the last slice's.
            var bedIx = 0;
            // Each bed is a consumed slice in deduction order. Example: beds (2 at 5.00) and (3 at
            // 6.00) with lines drawing 1 and 4 cost the first line 5.00 and the second 5.00 + 3 ×
            // 6.00 = 23.00.
            var bedLeft = beds[0].Quantity;
            foreach (var (orderLine, orderDrawn) in lines)
            {
                var drawn = orderDrawn;
                var lineSpend = 0m;
                while (drawn > 0)
                {
                    // Moving on only when the current bed is used up and another exists keeps the
                    // last bed as the one that absorbs any overdraw.
                    if (bedLeft <= 0 && bedIx + 1 < beds.Count)
                    {
                        bedIx++;
                        bedLeft = beds[bedIx].Quantity;
                    }
                    else
                    {
                        // The LAST bed absorbs the remainder: a drawn quantity past the
                        // sum of the beds prices at the newest slice.
                        var slice = bedLeft > 0 ? Math.Min(drawn, bedLeft) : drawn;
                        lineSpend += slice * beds[bedIx].UnitCost;
                        drawn -= slice;
                        bedLeft -= slice;
                    }
                }

                consumed[orderLine] = consumed.GetValueOrDefault(orderLine) + lineSpend;
            }
        }
        // The unit cost is total consumed cost over the line's own Quantity, rounded to 4 places.
        // Example: 23.00 over 4 gives 5.7500. Lines with zero quantity keep their cost.
        foreach (var (orderLine, spend) in consumed)
        {
            if (orderLine.Quantity > 0)
                orderLine.SetUnitCost(Math.Round(spend / orderLine.Quantity, 4, MidpointRounding.AwayFromZero));
        }

        if (strandedSerials.Count > 0)
        {
            // Alerts go out after stock changes and are added to the same context.
            await NotifyStrandedSerialsAsync(db, tenantId, ticketId, store, strandedSerials, ct);
        }

        // This counts items, not movements. A batch or serial item can produce several movements.
        logger.LogInformation(
            "Created {Count} SaleDeduction movements for ticket {TicketId}",
            itemQuantities.Count,
            ticketId);
    }

    private static async Task NotifyStrandedSerialsAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketId, StoreRef store,
        List<(OrderLine Line, Guid ItemId, string Serial)> stranded, CancellationToken ct)
    {
        var number = await db.Tickets.AsNoTracking()
            .Where(t => t.Id == ticketId).Select(t => t.DisplayNumber)
            .FirstOrDefaultAsync(ct);
        var storeName = await db.Stores.AsNoTracking()
            .Where(s => s.Id == store.StoreId).Select(s => s.Name)
            .FirstOrDefaultAsync(ct);
        var managers = await Printing.PrintJobDeadAlerts.ManagersAsync(db, tenantId, ct);

        // One alert per distinct serial, sent to every manager, even when the serial is stranded
        // on several lines.
        foreach (var serial in stranded.Select(s => s.Serial).Distinct())
        {
            // The ticket number and store name are passed as they are, even when the lookup found
            // none.
            var message = Notifications.LocalizedNotification.Encode(
                "serialNotInSellingStore",
                new Dictionary<string, object>
                {
                    ["number"] = number!, ["serial"] = serial, ["store"] = storeName!
                });
            foreach (var manager in managers)
                db.Notifications.Add(Alnerio.Domain.Common.Entities.Notification.Create(
                    tenantId, manager, message, "warning",
                    "SerialNotInSellingStore"));
        }
    }

    /// <summary>
    /// Whether a ticket's stock has ALREADY been deducted (and not yet reversed).
    /// The void path uses this to decide whether a deletion should reverse it:
    /// a ticket voided BEFORE checkout (a held ticket being abandoned) deducted
    /// nothing, and reversing anyway would create phantom stock-in movements with
    /// unit costs read from stock that was never touched — corrupting the very
    /// COGS the reports publish.
    /// </summary>
    public static async Task<bool> HasLiveDeductionAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketId, CancellationToken ct)
    {
        // The LAST reversal resets the ticket to never-billed: what it measured is a
        // settlement that no longer exists, so a later sale is a real deduction.
        var lastReversalAt = await db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId &&
                        m.ReferenceType == "Ticket" && m.ReferenceId == ticketId &&
                        m.Type == "SaleReversal")
            .MaxAsync(m => (DateTime?)m.CreatedAt, ct);

        // Only deductions made after the latest reversal count as live.
        return await db.StockMovements.AsNoTracking()
            .AnyAsync(m => m.TenantId == tenantId &&
                           m.ReferenceType == "Ticket" && m.ReferenceId == ticketId &&
                           m.Type == "SaleDeduction" &&
                           (lastReversalAt == null || m.CreatedAt > lastReversalAt), ct);
    }
}
