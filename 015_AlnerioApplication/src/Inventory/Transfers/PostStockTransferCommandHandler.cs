/*
 * Handles a stock-transfer post in one pass. It hashes the request and replays an earlier transfer
 * saved under the same idempotency key. Otherwise it opens or joins a transaction, resolves and
 * locks both stores, and loads the items and units the lines name. It then numbers the transfer
 * per business day and adds a line and a ledger move for each input. Last, it saves, commits and
 * reads the transfer back. ExistingByKeyAsync uses the same tenant and database as Handle and runs
 * before any store is locked.
 */
using System.Globalization;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// Posts a transfer at once: both stores are locked, each line is moved through
/// <see cref="StockTransferLedger.MoveAsync"/> and the transfer is saved with the movements in one
/// transaction. A repost with the same idempotency key returns the transfer it already made.
/// </summary>
public sealed class PostStockTransferCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendar,
    IAuditOutcome audit,
    ILogger<PostStockTransferCommandHandler> logger)
    : IRequestHandler<PostStockTransferCommand, StockTransferDto>
{
    public async Task<StockTransferDto> Handle(PostStockTransferCommand request, CancellationToken ct)
    {
        var tid = tenant.TenantId;
        var cal = await calendar.GetAsync(ct);
        // The hash is compared with the one stored under the key, so a reused key with different
        // content is refused rather than replayed.
        var hash = StockTransferRequestHash.Compute(request);

        if (await ExistingByKeyAsync(request, hash, ct) is { } replayedId)
        {
            audit.Replayed();
            // The id is set on the replay path as well, so a caller reading the command sees it
            // either way.
            request.StockTransferId = replayedId;
            return await StockTransferReader.ReadAsync(db, tid, cal.IanaZoneId(), replayedId, tenant.HasPermission("reports:view"), ct);
        }

        // The call can return null; a null tx is never committed here.
        await using var tx = await StoreTransactions.BeginOrJoinAsync(db, ct);
        var source = await StoreDirectory.ResolveAsync(db, tid, request.SourceBranchId, request.SourceStoreId, ct);
        var destination = await StoreDirectory.ResolveAsync(db, tid, request.DestinationBranchId, request.DestinationStoreId, ct);
        await StoreDirectory.LockInOrderAsync(db, tid, [(source, true), (destination, true)], ct);

        // Distinct loads each item once even when several lines name it.
        var itemIds = request.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        var items = await db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == tid && itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        // Each item's base unit is added to the line units, so both units a line needs come from
        // this one query.
        var unitIds = request.Lines.Select(l => l.UomId).Concat(items.Values.Select(i => i.BaseUomId)).Distinct().ToList();
        var units = await db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => u.TenantId == tid && unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);
        var recalledLots = await BatchLedger.ActiveRecallLotsAsync(db, tid, ct);

        var prefix = $"TR-{cal.Today().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-";
        // The count is per tenant and per day prefix: with 3 transfers already numbered today, the
        // new number ends in 0004.
        var sameDay = await db.StockTransfers.CountAsync(t => t.TenantId == tid && t.Number.StartsWith(prefix), ct);
        var number = $"{prefix}{sameDay + 1:D4}";

        var transfer = StockTransfer.Create(tid, number, source, destination, request.Notes,
            request.IdempotencyKey, hash, tenant.UserId, cal.UtcNow());
        db.StockTransfers.Add(transfer);

        foreach (var input in request.Lines)
        {
            // A missing item, unit or base unit throws before SaveChangesAsync runs, so this call
            // does not save the transfer.
            var item = items.GetValueOrDefault(input.InventoryItemId)
                ?? throw new NotFoundException("InventoryItem", input.InventoryItemId);
            var uom = units.GetValueOrDefault(input.UomId)
                ?? throw new NotFoundException("UnitOfMeasurement", input.UomId);
            var baseUom = units.GetValueOrDefault(item.BaseUomId)
                ?? throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);
            // The line's unit must share its group with the item's base unit before the quantity
            // is converted.
            InventoryCalculations.ValidateUomGroup(uom.GroupName, baseUom.GroupName);
            var quantityInBase = InventoryCalculations.ToBaseQuantity(
                input.Quantity, uom.ConversionFactor, baseUom.ConversionFactor);

            // A null serial list is stored on the line as empty, while MoveAsync receives the
            // value as given.
            var line = transfer.AddLine(item.Id, uom.Id, input.Quantity, quantityInBase,
                input.BatchStockId, input.SerialNumbers ?? []);
            var move = await StockTransferLedger.MoveAsync(db, tid, tenant.UserId, transfer.Id, number,
                item, uom, source, destination, input.Quantity, quantityInBase, input.BatchStockId,
                input.SerialNumbers, cal.Today(), recalledLots, ct);
            // The batch number and expiry are recorded only when the move came from a single lot.
            line.RecordStock(move.Value, move.SingleLot?.BatchNumber, move.SingleLot?.ExpiryDate);
        }

        // Runs after every line has recorded its stock, so the sum covers all of them.
        transfer.SumCarryingCost();
        request.StockTransferId = transfer.Id;
        await db.SaveChangesAsync(ct);
        // Commits only a transaction this call received.
        if (tx is not null) await tx.CommitAsync(ct);

        logger.LogInformation("Stock transfer {Number} posted from store {Source} to store {Destination}",
            number, source.StoreId, destination.StoreId);
        // The tenant's time zone and the reports:view permission shape the returned view.
        return await StockTransferReader.ReadAsync(db, tid, cal.IanaZoneId(), transfer.Id, tenant.HasPermission("reports:view"), ct);
    }

    // A transfer is replayed by its key; a key reused for a different request is refused.
    private async Task<Guid?> ExistingByKeyAsync(PostStockTransferCommand request, string hash, CancellationToken ct)
    {
        // Without a key there is nothing to replay.
        if (request.IdempotencyKey is null) return null;
        var keyed = await db.StockTransfers.AsNoTracking()
            .Where(t => t.TenantId == tenant.TenantId && t.IdempotencyKey == request.IdempotencyKey)
            .Select(t => new { t.Id, t.Number, t.RequestHash })
            .FirstOrDefaultAsync(ct);
        if (keyed is null) return null;
        // The key is already taken by a request with different content.
        if (keyed.RequestHash != hash)
            throw IdempotencyKeyReused.For("stock transfer", keyed.Id, keyed.Number, IdempotencyKeyReused.Areas.Stock);
        return keyed.Id;
    }
}
