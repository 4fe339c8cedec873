using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// One line of a supplier return. What is left for it to prove is that there is stock to take back,
/// the lot it names can give it up, the serials it names were received, and that what is taken out
/// cannot drive a shelf below zero.
/// </summary>
public sealed record SupplierReturnStockLine(
    InventoryItem Item,
    UnitOfMeasurement Uom,
    StoreRef Store,
    decimal Quantity,
    decimal QuantityInBaseUnit,
    /// <summary>The lot it goes back as.</summary>
    Guid? BatchStockId,
    /// <summary>For a SERIAL item, the numbers it goes back with - no lot.</summary>
    IReadOnlyList<string> SerialNumbers,
    /// <summary>The serials the invoice line carried, so a return can be refused for one never received; null without an invoice line.</summary>
    IReadOnlyCollection<string>? InvoiceLineSerials,
    Guid SupplierReturnId,
    string Number,
    string ReasonCode);

/// <summary>What taking a return's stock out produced - the movements to post, and their carrying cost.</summary>
public sealed record SupplierReturnStockResult(
    IReadOnlyList<StockMovement> Movements,
    /// <summary>The net value leaving the store.</summary>
    decimal CarryingCost,
    /// <summary>
    /// For a line taken from a single lot, that lot - so the refund can be recorded against THAT lot
    /// rather than credited to the shelf at large.
    /// </summary>
    BatchStock? Lot);

/// <summary>
/// Takes a supplier return's stock out of one store's shelf. A serial-tracked line goes back by its
/// serials, a lot line by the lot it names or by the shelf's lots, and a lot-less line as one movement;
/// the per-store stock row is adjusted once for the whole line.
/// </summary>
public static class SupplierReturnStock
{
    /// <summary>
    /// Stages movements and the stock-row adjustment on the context without saving; the caller owns
    /// the save. Throws DomainException when a line cannot go back as given.
    /// </summary>
    public static async Task<SupplierReturnStockResult> RemoveAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid userId,
        SupplierReturnStockLine line,
        CancellationToken ct)
    {
        var item = line.Item;
        var quantityBase = line.QuantityInBaseUnit;
        var store = line.Store.Require();
        var storeId = store.StoreId;

        // Checks tracked entities first so a second line for the same item in one return sees the
        // row already adjusted, not the stale database copy.
        var branchStock = db.BranchStocks.Local.FirstOrDefault(s =>
            s.TenantId == tenantId && s.StoreId == storeId && s.InventoryItemId == item.Id)
            ?? await db.BranchStocks.FirstOrDefaultAsync(
                s => s.TenantId == tenantId && s.StoreId == storeId && s.InventoryItemId == item.Id, ct);

        // A missing stock row counts as zero, so the sufficiency check fails before the row is
        // used below.
        StockValidation.EnsureSufficientStock(branchStock?.CurrentStock ?? 0m, quantityBase, allowNegativeStock: false);

        // Carried cost defaults to the shelf's current average cost.
        var average = branchStock!.CostPrice;
        var movements = new List<StockMovement>();
        BatchStock? singleLot = null;

        // Tracking mode is compared as an exact, case-sensitive string.
        if (item.TrackingMode == "Serial")
        {
            // A serial-tracked item goes back by its serials - a return never marks a serial sold.
            if (line.BatchStockId != null)
            {
                throw new DomainException("SUPPLIER_RETURN_LOT_MISMATCH",
                    "A serial-tracked item is returned by its serials, not a lot.");
            }

            // Serial records are loaded for the named serials and the base quantity; any check on
            // their count against that quantity happens inside that call.
            var records = await SerialLedger.LoadForRemovalAsync(db, tenantId, item.Id, line.Store, line.SerialNumbers, quantityBase, ct);

            // The serial must be one THIS invoice line delivered - a return of stock never received is
            // refused, rather than silently narrowed to what it does name.
            if (line.InvoiceLineSerials is not null)
            {
                // A null set skips the invoice check; an empty set refuses every serial.
                var delivered = new HashSet<string>(line.InvoiceLineSerials, StringComparer.Ordinal);
                // Only the first stray serial is reported.
                if (records.FirstOrDefault(s => !delivered.Contains(s.SerialNumber)) is { } stray)
                {
                    throw new DomainException("SUPPLIER_RETURN_SERIAL_NOT_ON_INVOICE",
                        $"Serial number {stray.SerialNumber} was not delivered on this invoice line.")
                    { Details = new { SerialNumber = stray.SerialNumber } };
                }
            }

            // Created first so each serial's return can name the movement it went out on.
            var movement = Movement(tenantId, userId, line, line.Quantity, line.Uom.Id, quantityBase, average, null);
            movements.Add(movement);

            foreach (var s in records)
            {
                // Each serial records the movement it left on, which is why the movement is built
                // before this loop.
                s.ReturnToSupplier(movement.Id);
            }
        }
        else
        {
            // A line that names a lot goes back from that lot; a batch-tracked item must name one.
            if (line.BatchStockId is { } lotId)
            {
                // Checked before the lookup so a lot on a non-lot item fails with its own message.
                if (!BatchLedger.KeepsBatches(item))
                {
                    throw new DomainException("SUPPLIER_RETURN_LOT_MISMATCH", "This item does not keep lots.");
                }

                // The query matches only id and tenant; the item and store are not checked here.
                var existing = await db.BatchStocks.FirstOrDefaultAsync(
                    b => b.Id == lotId && b.TenantId == tenantId, ct)
                    ?? throw new DomainException("SUPPLIER_RETURN_LOT_MISMATCH",
                        "This lot is not this item's in this store.");

                // The lot's stock in this store is taken out, and the lot's cost comes back.
                var lotCost = BatchLedger.RemoveFromLot(item, existing, tenantId, line.Store, quantityBase, average);

                // The movement names the lot.
                movements.Add(Movement(tenantId, userId, line, line.Quantity, line.Uom.Id, quantityBase, lotCost, existing));
                // Kept so the refund can be booked to this lot.
                singleLot = existing;
            }
            else
            {
                // An item in Batch mode must name its lot, and is refused here rather than drawn
                // from the shelf's lots automatically.
                if (item.TrackingMode == "Batch")
                {
                    throw new DomainException("SUPPLIER_RETURN_LOT_REQUIRED",
                        "Choose the lot that goes back to the supplier.");
                }

                // Other lot-keeping modes fall back to drawing from the shelf's lots.
                if (BatchLedger.KeepsBatches(item))
                {
                    // Items that keep lots draw against the shelf's lots, and one movement is recorded
                    // per lot touched, with that lot's cost.
                    var (slices, _) = await BatchLedger.RemoveAsync(db, item, tenantId, line.Store, quantityBase, average, ct);
                    // Trims the slices to those actually taken for the base quantity.
                    var taken = BatchLedger.Slices(slices, quantityBase);

                    // With several lots there is no single lot, so singleLot stays null and the
                    // refund goes to the shelf.
                    if (taken.Count == 1)
                    {
                        // One lot touched: the movement keeps the line's own quantity and unit.
                        var only = taken[0].Batch;
                        movements.Add(Movement(tenantId, userId, line, line.Quantity, line.Uom.Id, quantityBase,
                            BatchLedger.SliceCost(item, only, average), only));
                        singleLot = only;
                    }
                    else
                    {
                        // Across several lots each movement carries its lot's share in base units.
                        foreach (var slice in taken)
                        {
                            // Each slice is already in base units, so quantity and base quantity
                            // match and the unit is the item's base unit.
                            movements.Add(Movement(tenantId, userId, line, slice.Quantity, item.BaseUomId,
                                slice.Quantity, BatchLedger.SliceCost(item, slice.Batch, average), slice.Batch));
                        }
                    }
                }
                else
                {
                    // Lot-less item: nothing to draw against - the one movement carries no lot.
                    movements.Add(Movement(tenantId, userId, line, line.Quantity, line.Uom.Id, quantityBase, average, null));
                }
            }
        }

        // Added together after every check has passed, so a refused line leaves no partial
        // movements staged.
        db.StockMovements.AddRange(movements);

        // One adjustment against the per-store stock row.
        branchStock.AdjustQuantity(-quantityBase);

        // Out-movements carry negative base quantities, so negating makes the cost positive.
        // Example: -3 at 2.50 and -2 at 2.75 give 7.50 + 5.50 = 13.0000, rounded to 4 places with
        // midpoints away from zero.
        var carry = Math.Round(movements.Sum(m => -m.QuantityInBaseUnit * m.CostPerUnit), 4, MidpointRounding.AwayFromZero);
        return new SupplierReturnStockResult(movements, carry, singleLot);
    }

    // Every movement of a line carries the return's id, number and reason; the lot fields are set only
    // when a lot is named.
    private static StockMovement Movement(
        Guid tenantId,
        Guid userId,
        SupplierReturnStockLine line,
        decimal quantity,
        Guid uomId,
        decimal quantityBase,
        decimal costPerBase
        , BatchStock? lot)
        => StockMovement.CreateSupplierReturn(
            tenantId,
            line.Store,
            line.Item.Id,
            quantity,
            uomId,
            quantityBase,
            costPerBase,
            userId,
            line.SupplierReturnId,
            line.Number,
            line.ReasonCode,
            lot?.Id,
            lot?.BatchNumber,
            lot?.ExpiryDate);
}
