/*
 * Records the destruction of part of a batch lot for the current tenant and returns a
 * DestructionLogDto describing it. An untracked read finds the batch's store, and that store is
 * locked inside a transaction. The batch is then read again under the lock, and the request is
 * checked against its remaining quantity. The batch and branch stock are each reduced by the same
 * quantity, and a waste movement and a destruction log are added. All of these changes are saved
 * in one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Alnerio.Application.Common;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Records physical destruction of a batch lot: creates a Waste StockMovement (deducts
/// batch + branch stock) and a DestructionLog witness row. Works for any item type — the
/// handler branches on batch state, not item kind.
/// </summary>
public class RecordDestructionCommandHandler : IRequestHandler<RecordDestructionCommand, DestructionLogDto>
{
    /// <summary>
    /// Every query below filters on this TenantId, and its UserId is stamped on both the movement
    /// and the log.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<RecordDestructionCommandHandler> _logger;

    public RecordDestructionCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<RecordDestructionCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<DestructionLogDto> Handle(RecordDestructionCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Recording destruction for batch stock {BatchStockId}", request.BatchStockId);

        // This untracked read only supplies the store to lock; its quantities may be stale by the
        // time the lock is held.
        var batch = await _db.BatchStocks.AsNoTracking().FirstOrDefaultAsync(b => b.Id == request.BatchStockId && b.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(BatchStock), request.BatchStockId);

        var store = StoreRef.Of(batch);

        // Slot lock: destroy decrements both BatchStock and BranchStock; serialize against
        // concurrent stock mutators at the same store. The batch row is re-read once the lock is held.
        var localTx = await StoreTransactions.BeginOrJoinAsync(_db, ct);
        try
        {
            await StoreDirectory.LockExistingAsync(_db, _tenant.TenantId, store, ct);
            // This is a tracked read, so the Deduct call below is persisted by SaveChangesAsync.
            batch = await _db.BatchStocks.FirstOrDefaultAsync(b => b.Id == request.BatchStockId && b.TenantId == _tenant.TenantId, ct)
                ?? throw new NotFoundException(nameof(BatchStock), request.BatchStockId);

            // Example: with 10 remaining, a request for 12 throws with both numbers in Details,
            // while a request for exactly 10 passes and empties the batch.
            if (request.Quantity > batch.RemainingQuantity)
                throw new Alnerio.Domain.Common.DomainException(
                    "DESTRUCTION_EXCEEDS_REMAINING",
                    $"Destruction quantity {request.Quantity} exceeds remaining {batch.RemainingQuantity}.")
                { Details = new { requested = request.Quantity, remaining = batch.RemainingQuantity } };

            var item = await _db.InventoryItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == batch.InventoryItemId && i.TenantId == _tenant.TenantId, ct)
                ?? throw new NotFoundException(nameof(InventoryItem), batch.InventoryItemId);

            // The movement carries the batch's cost per unit, batch number and expiry under the
            // Destruction reason code, and its Id is later linked from the log.
            var movement = StockMovement.CreateWaste(
                _tenant.TenantId, store, batch.InventoryItemId,
                request.Quantity, item.BaseUomId, request.Quantity,
                batch.CostPerUnit, _tenant.UserId,
                request.Reason, batchStockId: batch.Id, reasonCode: MovementReasonCodes.Destruction,
                batchNumber: batch.BatchNumber,
                expiryDate: batch.ExpiryDate);
            _db.StockMovements.Add(movement);

            batch.Deduct(request.Quantity);

            // A missing branch-stock row throws before anything is saved, so the batch deduction
            // and the movement are discarded with the uncommitted transaction.
            var branchStock = await _db.BranchStocks.FirstOrDefaultAsync(
                bs => bs.InventoryItemId == batch.InventoryItemId && bs.StoreId == store.StoreId && bs.TenantId == _tenant.TenantId, ct);
            if (branchStock is null)
                throw new NotFoundException(nameof(BranchStock), $"{batch.InventoryItemId}/{store.StoreId}");
            // The negated request quantity keeps branch stock in step with the batch deduction
            // above.
            branchStock.AdjustQuantity(-request.Quantity);

            var log = DestructionLog.Create(
                _tenant.TenantId, batch.Id, batch.InventoryItemId, store, batch.BatchNumber,
                request.Quantity, request.DestructionMethod, request.Reason,
                _tenant.UserId, movement.Id, request.WitnessName, request.WitnessUserId,
                request.BatchRecallId, request.Notes);
            _db.DestructionLogs.Add(log);

            // The movement, the batch, the branch stock and the log are all written in this single
            // call.
            await _db.SaveChangesAsync(ct);

            // A commit happens only when a local transaction was returned; otherwise nothing in
            // this handler commits.
            if (localTx is not null) await localTx.CommitAsync(ct);

            _logger.LogInformation("Destruction recorded: {Quantity} of batch {BatchNumber} (movement {MovementId})",
                request.Quantity, batch.BatchNumber, movement.Id);

            // The result is built from the saved log entity, not from the request.
            return new DestructionLogDto(
                log.Id, log.BatchStockId, log.InventoryItemId, log.BatchNumber,
                log.QuantityDestroyed, log.DestructionMethod, log.Reason, log.BatchRecallId,
                log.DestroyedByUserId, log.WitnessName, log.DestroyedAt, log.Notes);
        }
        finally
        {
            // If an exception is thrown before the commit, the local transaction is disposed
            // without being committed.
            if (localTx is not null) await localTx.DisposeAsync();
        }
    }
}
