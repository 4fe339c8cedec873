using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// Rebuilds a posted transfer as audit-only data: where it moved, what the SOURCE
/// store's batch list showed at the time (delivery date for FIFO, policy-filtered for
/// consumption), and what actually shipped (user-entered batch, or FIFO auto-pick).
/// With <paramref name="showCost"/> the movement value is carried too — a plain read of
/// the persisted CarryingCost.
/// </summary>
public static class StockTransferReader
{
    /// <summary>
    /// Loads one transfer scoped to the tenant, throws if the id is absent or belongs to another
    /// tenant, and returns lines in SortOrder with each line's batch list attached, plus cost only
    /// when showCost is set.
    /// </summary>
    public static async Task<StockTransferDto> ReadAsync(
        ITenantDbContext db, Guid tenantId, string timeZone, Guid id, bool showCost, CancellationToken ct)
    {
        // SingleAsync throws when no row matches, so an id outside the tenant fails here rather
        // than yielding an empty DTO.
        var transfer = await db.StockTransfers
                .Include(t => t.Lines)
                .AsNoTracking()
                .Where(t => t.Id == id && t.TenantId == tenantId)
                .SingleAsync(ct);

        // Names of the things this row still points at — what the picker would show.
        var storeIds = new[] { transfer.SourceStoreId, transfer.DestinationStoreId };
        // A store removed since posting is simply missing from the dictionary; its name then falls
        // back to "".
        var stores = await db.Stores.AsNoTracking()
            .Where(s => storeIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // Branches come from the ids snapshotted at posting, not the stores' current branches, so
        // a store moved later still shows where it sat at the time.
        var branchIds = new[] { transfer.SourceBranchId, transfer.DestinationBranchId };
        var branches = await db.Branches.AsNoTracking()
            .Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Distinct keeps the IN list short when several lines carry the same item.
        var itemIds = transfer.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        var items = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn, i.SKU, i.CostingMethod })
            .ToDictionaryAsync(i => i.Id, ct);
        // Units get the same treatment; an unknown unit renders as empty names.
        var uomIds = transfer.Lines.Select(l => l.UomId).Distinct().ToList();
        var units = await db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name, u.NameAr })
            .ToDictionaryAsync(u => u.Id, ct);

        // Child batch rows only, with the product filter in SQL: the source's full
        // history can have thousands of rows for one item — never loaded for a display.
        var outs = await (from o in db.StockMovements.AsNoTracking()
                          where o.TenantId == tenantId && o.ReferenceId == transfer.Id
                              && o.Type == "TransferOut" && o.StoreId == transfer.SourceStoreId
                              && itemIds.Contains(o.InventoryItemId) && o.BatchNumber != null
                          join m in db.BatchStocks.AsNoTracking()
                              on o.BatchStockId equals m.Id into lots
                          from m in lots.DefaultIfEmpty()
                          select new
                          {
                              // Arrived is carried only as a sort key for the FIFO order below; it
                              // is not part of the lot DTO.
                              o.InventoryItemId,
                              o.BatchNumber,
                              o.ExpiryDate,
                              Quantity = -o.QuantityInBaseUnit,
                              Arrived = m == null ? (DateTime?)null : m.CreatedAt
                          }).ToListAsync(ct);

        // FIFO's own pick order, for lines without a user-entered batch: the reader must
        // say what the writer did. Consumption items only report their unit batches —
        // their continuity rows are never an answer.
        outs = outs
            .OrderBy(m => items.TryGetValue(m.InventoryItemId, out var item) && BatchLedger.PicksFifo(item.CostingMethod)
                ? DateTime.MaxValue
                : m.ExpiryDate ?? DateTime.MaxValue)
            .ThenBy(m => m.Arrived ?? DateTime.MaxValue)
            .ThenBy(m => m.BatchNumber)
            .ToList();

        // Lines with a user-entered batch keep only outputs of that batch number; lines without
        // one take every batch row for the item, in the pick order set above.
        var lines = transfer.Lines
            .OrderBy(l => l.SortOrder)
            .Select(l => new StockTransferLineDto(
                l.Id,
                l.SortOrder,
                l.InventoryItemId,
                items.TryGetValue(l.InventoryItemId, out var item) ? item.NameAr : "",
                item?.NameEn ?? "",
                item?.SKU ?? "",
                l.UomId,
                units.TryGetValue(l.UomId, out var u) ? u.Name : "",
                u?.NameAr ?? "",
                l.Quantity,
                l.QuantityInBaseUnit,
                l.BatchStockId,
                l.BatchNumber,
                l.ExpiryDate,
                l.SerialNumberList.ToList(),
                showCost ? l.CarryingCost : null,
                outs
                    .Where(o => o.InventoryItemId == l.InventoryItemId
                        && o.BatchNumber is not null
                        && (l.BatchStockId is null || o.BatchNumber == l.BatchNumber))
                    .Select(o => new StockTransferLotDto(o.BatchNumber!, o.ExpiryDate, o.Quantity))
                    .ToList()))
            .ToList();

        // Null when the creator has no profile; the name then falls back to "".
        var createdByName = await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == transfer.CreatedByUserId).Select(u => u.FullName).FirstOrDefaultAsync(ct);

        // The time is sent in UTC with the zone it is to be shown in, as the list does.
        return new StockTransferDto(
            transfer.Id,
            transfer.Number,
            DateTime.SpecifyKind(transfer.CreatedAt, DateTimeKind.Utc),
            timeZone,
            transfer.SourceBranchId,
            branches.GetValueOrDefault(transfer.SourceBranchId, ""),
            transfer.SourceStoreId,
            stores.GetValueOrDefault(transfer.SourceStoreId, ""),
            transfer.DestinationBranchId,
            branches.GetValueOrDefault(transfer.DestinationBranchId, ""),
            transfer.DestinationStoreId,
            stores.GetValueOrDefault(transfer.DestinationStoreId, ""),
            transfer.Notes,
            showCost ? transfer.CarryingCost : null,
            transfer.CreatedByUserId,
            createdByName ?? "",
            lines);
    }
}
