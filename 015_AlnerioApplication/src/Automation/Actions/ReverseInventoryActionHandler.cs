/*
 * Reverses the stock effects of a ticket's sale deductions as a rule-engine action. It checks that
 * the ticket is open or voided in the event's branch and finds the ticket's SaleDeduction
 * movements. It locks the stores involved, then re-reads which deductions are newer than the last
 * SaleReversal. For each outstanding deduction it adds a reversal movement, raises branch and
 * batch balances, and frees any issued serial unit, netting out units a voided ticket already took
 * back. Order-line batch data is then cleared and changes are saved, and committed only when the
 * handler began the transaction itself.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Actions;

public class ReverseInventoryActionHandler : IRuleActionHandler
{
    public string ActionType => "ReverseInventory";
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

    public bool RequiresSynchronousExecution => true;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        // The cast needs "ticket.id" to hold a boxed Guid, and a missing key or another type
        // throws before any query runs.
        var ticketId = (Guid)context.Event.Properties["ticket.id"];
        var tenantId = context.Event.TenantId;
        var userId = context.Event.UserId;
        var db = context.Services.GetRequiredService<ITenantDbContext>();

        // Guard: only open or voided tickets
        var voidedOrOpen = await db.Tickets
            .AsNoTracking()
            .AnyAsync(t => t.Id == ticketId &&
                          t.TenantId == tenantId &&
                          t.BranchId == context.Event.BranchId &&
                          (t.State == "Open" || t.State == "Voided"), ct);

        // Also thrown when the ticket is missing or belongs to another tenant or branch, so
        // nothing is reversed for it.
        if (!voidedOrOpen)
            throw new DomainException("INVENTORY_REVERSAL_STATE_INVALID",
                "Inventory reversal requires an open or voided ticket.");

        // Load SaleDeduction movements for the ticket
        var allDeductions = await db.StockMovements
            .AsNoTracking()
            .Where(m => m.TenantId == tenantId &&
                       m.ReferenceType == "Ticket" &&
                       m.ReferenceId == ticketId &&
                       m.Type == "SaleDeduction")
            .ToListAsync(ct);

        // This first read happens outside any lock and only decides which stores to claim; the
        // authoritative read happens again under the lock.
        var stores = allDeductions.Select(StoreRef.Of).Distinct().ToList();

        // With no deductions at all, the handler returns before any transaction is begun and
        // writes nothing.
        if (stores.Count == 0)
        {
            context.Logger.LogDebug(
                "No SaleDeduction movements for ticket {TicketId}, skipping reversal", ticketId);
            return;
        }

        // Remembers the store ids claimed by the first lock so the second lock adds only new ones.
        var locked = stores.Select(st => st.StoreId).ToHashSet();

        IDbContextTransaction? ownTransaction = null;
        try
        {
            // ownTransaction stays null unless this call hands one back; only then does this
            // handler commit, abandon or dispose it.
            ownTransaction = await StoreTransactions.BeginOrJoinAsync(db, ct);

            // Claim each distinct store's ledger in a deterministic order
            await StoreDirectory.LockInOrderAsync(
                db, tenantId, stores.Select(st => (st, false)), ct);

            // Only deductions made after the last reversal are still outstanding
            var lastReversalAt = await db.StockMovements
                .AsNoTracking()
                .Where(m => m.TenantId == tenantId &&
                           m.ReferenceType == "Ticket" &&
                           m.ReferenceId == ticketId &&
                           m.Type == "SaleReversal")
                .MaxAsync(m => (DateTime?)m.CreatedAt, ct);

            // Re-read under the lock; the strict > means a deduction stamped exactly at
            // lastReversalAt counts as reversed. Example: deductions at 10:00 and 10:05 with a
            // reversal at 10:02 leave only the 10:05 one outstanding.
            var deductionMovements = await db.StockMovements
                .Where(m => m.TenantId == tenantId &&
                           m.ReferenceType == "Ticket" &&
                           m.ReferenceId == ticketId &&
                           m.Type == "SaleDeduction" &&
                           (lastReversalAt == null || m.CreatedAt > lastReversalAt))
                .AsNoTracking()
                .ToListAsync(ct);

            // Returning here runs the finally block, which disposes an owned transaction without
            // committing, so nothing is saved.
            if (deductionMovements.Count == 0)
            {
                context.Logger.LogDebug(
                    "No outstanding SaleDeduction movements for ticket {TicketId}, skipping reversal", ticketId);
                return;
            }

            var outstandingStores = deductionMovements.Select(StoreRef.Of).Distinct().ToList();

            // Claim any store not locked above
            var unlocked = outstandingStores.Where(s => !locked.Contains(s.StoreId)).ToList();
            // Stores that appear only in the locked re-read are claimed now, after the first group
            // has been claimed.
            if (unlocked.Count > 0)
                await StoreDirectory.LockInOrderAsync(
                    db, tenantId, unlocked.Select(s => (s, false)), ct);

            // Serial-tracked items among the deducted ones
            var deductionItemIds = deductionMovements.Select(d => d.InventoryItemId).Distinct().ToList();
            var serialTrackedItemIds = await db.InventoryItems
                .AsNoTracking()
                .Where(i => i.TenantId == tenantId &&
                           deductionItemIds.Contains(i.Id) &&
                           i.TrackingMode == "Serial")
                .Select(i => i.Id)
                .ToListAsync(ct);
            var serialItems = serialTrackedItemIds.ToHashSet();

            var storeIds = outstandingStores.Select(s => s.StoreId).ToList();
            // Loaded with tracking so AdjustQuantity changes below are written by
            // SaveChangesAsync; keyed by (store, item).
            var branchStocks = await db.BranchStocks
                .Where(bs => bs.TenantId == tenantId &&
                            storeIds.Contains(bs.StoreId) &&
                            deductionItemIds.Contains(bs.InventoryItemId))
                .ToDictionaryAsync(bs => (bs.StoreId, bs.InventoryItemId), ct);

            foreach (var d in deductionMovements)
            {
                // Fills any (store, item) pair without a balance row via GetOrCreateStockAsync, so
                // each deduction has a balance to credit.
                if (branchStocks.ContainsKey((d.StoreId, d.InventoryItemId))) continue;
                branchStocks[(d.StoreId, d.InventoryItemId)] =
                    await BatchLedger.GetOrCreateStockAsync(
                        db, tenantId, StoreRef.Of(d), d.InventoryItemId, ct);
            }

            var batchStockIds = deductionMovements
                .Where(d => d.BatchStockId.HasValue)
                .Select(d => d.BatchStockId!.Value)
                .Distinct()
                .ToList();

            // Tracked as well, so Reverse on a batch is saved; the query is skipped when no
            // deduction names a batch.
            var batchStocks = batchStockIds.Count > 0
                ? await db.BatchStocks
                    .Where(bs => batchStockIds.Contains(bs.Id))
                    .ToDictionaryAsync(bs => bs.Id, ct)
                : new Dictionary<Guid, BatchStock>();

            // Only deductions of serial-tracked items look up serial records; the dictionary build
            // throws if two records share one issued movement id.
            var serialDeductionIds = deductionMovements
                .Where(d => serialItems.Contains(d.InventoryItemId))
                .Select(d => d.Id)
                .ToList();

            // Serial units issued by each deduction movement
            var serialRecords = serialDeductionIds.Count > 0
                ? await db.SerialNumbers
                    .Where(s => s.TenantId == tenantId &&
                               serialDeductionIds.Contains(s.IssuedMovementId!.Value))
                    .ToDictionaryAsync(s => s.IssuedMovementId!.Value, ct)
                : new Dictionary<Guid, SerialNumberRecord>();

            // Netting applies only to voided tickets; an open ticket credits every deduction in
            // full.
            var isVoided = await db.Tickets
                .AsNoTracking()
                .AnyAsync(t => t.Id == ticketId && t.State == "Voided", ct);

            // Credit only units that left the store. A line sold and given
            // back before the ticket was void is already added and removed —
            // crediting it again would inflate register stock.
            var keptOutByMovement = isVoided
                ? await VoidReturnNetting.KeptOutAsync(db, tenantId, ticketId, deductionMovements, ct)
                : new Dictionary<Guid, decimal>();

            // Positive reversal movements: credit back stock for each deduction.
            foreach (var d in deductionMovements.OrderBy(d => d.BatchStockId.HasValue))
            {
                // Deductions store negative quantities, so negating gives units to restore.
                // Example: QuantityInBaseUnit -5 with 2 kept out gives restoredUnits 5,
                // restoredCredit 3, lineFraction 0.6, and a Quantity of -5 becomes 3 on the
                // reversal. Deductions without a batch are processed first, because false sorts
                // before true.
                var restoredUnits = -d.QuantityInBaseUnit;
                var restoredCredit = restoredUnits - (keptOutByMovement.GetValueOrDefault(d.Id));
                // A deduction whose units were all kept out is skipped; a non-negative deduction
                // is not skipped and keeps a fraction of 1.
                if (restoredUnits > 0 && restoredCredit <= 0) continue;
                var lineFraction = restoredUnits > 0 ? restoredCredit / restoredUnits : 1m;

                // Null when the deduction has no batch id or that batch row was not found.
                var sourceBatch = d.BatchStockId is { } batchId && batchStocks.TryGetValue(batchId, out var b) ? b : null;

                db.StockMovements.Add(StockMovement.CreateReversal(
                    tenantId: tenantId,
                    store: StoreRef.Of(d),
                    inventoryItemId: d.InventoryItemId,
                    quantityInBaseUnit: restoredCredit,
                    uomId: d.UomId,
                    quantity: -d.Quantity * lineFraction,
                    costPerUnit: d.CostPerUnit,
                    createdByUserId: userId,
                    batchStockId: d.BatchStockId,
                    referenceType: "Ticket",
                    referenceId: ticketId,
                    batchNumber: d.BatchNumber ?? sourceBatch?.BatchNumber,
                    expiryDate: d.ExpiryDate ?? sourceBatch?.ExpiryDate));

                // Increase the shared balance
                var branchStockBefore = branchStocks.TryGetValue((d.StoreId, d.InventoryItemId), out var bs)
                    ? (decimal?)bs.CurrentStock
                    : null;
                // The balance is read before the adjustment so SettleDeficit receives the
                // pre-credit figure together with the credited amount.
                if (bs != null)
                    bs.AdjustQuantity(restoredCredit);

                if (sourceBatch != null)
                {
                    sourceBatch.Reverse(restoredCredit);
                    if (branchStockBefore.HasValue)
                        BatchLedger.SettleDeficit(sourceBatch, branchStockBefore.Value, restoredCredit);
                }

                // Mark serial units as available
                if (serialItems.Contains(d.InventoryItemId) &&
                    serialRecords.TryGetValue(d.Id, out var serial))
                {
                    // Runs only when an issued serial record was found for this movement, and
                    // returns the unit to the deduction's store.
                    serial.MarkAvailable(StoreRef.Of(d));
                }
            }

            // ExecuteUpdateAsync runs at once in the database, bypassing the change tracker, and
            // clears batch data on every line of the ticket, not just the reversed ones.
            await db.OrderLines
                .Where(o => o.TicketId == ticketId && o.BatchNumber != null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(o => o.BatchNumber, (string?)null)
                    .SetProperty(o => o.BatchExpiryDate, (DateTime?)null), ct);

            // The count logged is every outstanding deduction, including any skipped as fully kept
            // out.
            context.Logger.LogInformation(
                "Created {Count} SaleReversal movements for ticket {TicketId}",
                deductionMovements.Count, ticketId);

            // Saving must come before commit, or the tracked reversal and balance changes would be
            // lost when the transaction closes.
            await db.SaveChangesAsync(ct);
            if (ownTransaction != null)
                await ownTransaction.CommitAsync(ct);
        }
        catch when (ownTransaction != null)
        {
            // The filter means a joined transaction is left to its owner: the exception propagates
            // without abandoning anything here.
            StoreTransactions.Abandon(db);
            throw;
        }
        finally
        {
            // Disposes the owned transaction on every path, which ends it without commit after an
            // early return or a failure.
            if (ownTransaction != null)
                await ownTransaction.DisposeAsync();
        }
    }
}
