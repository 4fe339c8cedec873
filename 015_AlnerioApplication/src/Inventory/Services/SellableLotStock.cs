using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

/// <summary>The selling-stock lots guard: ensures a sale of a batch-tracked item has
/// *sellable* batches behind it. A batch that is expired or under an active recall can never
/// be sold from.</summary>
/// <remarks>Only batches in the branch's <b>selling store</b> with remaining quantity count.
/// Stock in any other store is invisible here and never counts as sellable. Expiry judgements
/// use the business calendar's today.
/// <list type="bullet">
///   <item>Sellability of a batch is decided by <see cref="BatchSelector.IsSellable"/>
///   against today and the active recall lots. The rest — expired or recalled, in the
///   selling store — is <b>unsellable</b>.</item>
///   <item>Only items whose policy keeps batches (<see cref="BatchLedger.KeepsBatches"/>)
///   are checked. If nothing in the selling store is unsellable, the sale passes.</item>
///   <item>If all of the item's batches are recalled and none is sellable, the sale is
///   <b>refused</b> ('under recall').</item>
///   <item>If the demand — this ticket's other live lines for products of the item, scaled
///   by each product's inventory unit factor, plus this sale — exceeds the sellable stock,
///   the sale is <b>refused</b> ('expired or under recall').</item>
/// </list>
/// </remarks>
public static class SellableLotStock
{
    /// <summary>Call just before a batch ledger is appended for a sale.</summary>
    /// <param name="ticketId">The sale's ticket. Its lines that are neither voided nor
    /// cancelled count as this sale's existing demand.</param>
    /// <param name="replacingOrderLineId">The prior line this sale is about to replace on the
    /// same ticket; it is excluded from the existing demand so the replacement's quantity is
    /// not counted together with the original line's.</param>
    /// <param name="inventoryItemId"><see langword="null"/> when there is no inventory item —
    /// nothing to check.</param>
    /// <exception cref="DomainException">BATCH_RECALLED_STOCK_ONLY/BATCH_SELLABLE_STOCK_SHORT:
    /// selling <paramref name="quantityToAdd"/> of the item would push demand past its
    /// sellable selling-store holding; the message says how much is still sellable.</exception>
    public static async Task EnsureCanSellAsync(ITenantDbContext db, Guid tenantId, Guid branchId,
        Guid ticketId, Guid? inventoryItemId, decimal quantityToAdd, Guid? replacingOrderLineId,
        TimeProvider clock, CancellationToken ct)
    {
        // Zero or negative quantities add no demand and are never checked.
        if (inventoryItemId is null || quantityToAdd <= 0) return;
        var item = await db.InventoryItems.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == inventoryItemId.Value && i.TenantId == tenantId, ct);
        if (item is null || !BatchLedger.KeepsBatches(item)) return;

        var sellingStoreId = await StoreDirectory.SellingStoreIdAsync(db, tenantId, branchId, ct);
        // A branch without a selling store has nothing to guard, so the sale passes.
        if (sellingStoreId is null) return;

        var batches = await db.BatchStocks.AsNoTracking()
            .Where(b => b.TenantId == tenantId
                        && b.StoreId == sellingStoreId.Value
                        && b.InventoryItemId == item.Id
                        && b.RemainingQuantity > 0)
            .ToListAsync(ct);
        // With no remaining batches there is nothing unsellable to protect, so the sale passes
        // here.
        if (batches.Count == 0) return;

        // Recalls are loaded only after confirming the selling store has positive stock of the
        // item, so most sales skip these queries.
        var recalledLots = await BatchLedger.ActiveRecallLotsAsync(db, tenantId, ct);
        // Expiry is judged against the tenant's business-calendar today, not the raw clock date.
        var today = (await BusinessCalendar.LoadAsync(db, tenantId, clock, ct)).Today();

        var sellableRetailUnitStock = batches
            .Where(b => BatchSelector.IsSellable(b, today, recalledLots))
            .Sum(b => b.RemainingQuantity);
        // When every remaining batch is sellable, the check stops here and never refuses, even if
        // demand exceeds stock; only selling stores that hold expired or recalled batches are
        // guarded.
        if (batches.Sum(b => b.RemainingQuantity) - sellableRetailUnitStock <= 0) return; // nothing unsellable to protect

        // demand = other non-voided, non-cancelled lines on this ticket + this sale, scaled
        // from line units to inventory units; a replacing line is excluded.
        var existing = await db.OrderLines.AsNoTracking()
            .Where(o => o.TicketId == ticketId && o.State != "Voided" && o.State != "Cancelled"
                        && (replacingOrderLineId == null || o.Id != replacingOrderLineId))
            .Join(db.Products.AsNoTracking().Where(p => p.InventoryItemId == item.Id),
                o => o.ProductId, p => p.Id,
                (o, p) => new { o.Quantity, p.InventoryUnitFactor })
            .ToListAsync(ct);
        // Demand is in inventory units: a line of 2 for a product with factor 6 counts as 12, and
        // adding 3 to sell gives 15.
        var sellDemand = existing.Sum(x => x.Quantity * x.InventoryUnitFactor) + quantityToAdd;
        if (sellDemand <= sellableRetailUnitStock) return;

        // The 'under recall' refusal needs both no sellable stock and every batch recalled; a mix
        // of expired and recalled batches falls through to the shortage refusal.
        if (sellableRetailUnitStock == 0 && batches.All(b => BatchLedger.IsRecalled(b, recalledLots)))
        {
            // Lot number is preferred over batch number; duplicates are removed so each lot is
            // named once.
            var lots = string.Join(", ", batches.Select(b => b.LotNumber ?? b.BatchNumber).Distinct());
            throw new DomainException("BATCH_RECALLED_STOCK_ONLY",
                $"All remaining stock of '{item.NameEn}' in the selling store is under recall ({lots}); it cannot be sold.")
                { Details = new { nameAr = item.NameAr, nameEn = item.NameEn, lots } };
        }
        throw new DomainException("BATCH_SELLABLE_STOCK_SHORT",
            $"Only {Plain(sellableRetailUnitStock)} of '{item.NameEn}' can be sold in the selling store; the rest of its stock is expired or under recall.")
            { Details = new { nameAr = item.NameAr, nameEn = item.NameEn,
                availableUnits = Plain(sellableRetailUnitStock), requestedUnits = Plain(sellDemand) } };
    }

    /// <summary>
    /// Dividing by 1 with 28 fractional zeros yields the value with trailing zeros stripped, e.g.
    /// 5.000m becomes 5, so messages and details show plain numbers.
    /// </summary>
    private static decimal Plain(decimal value) => value / 1.0000000000000000000000000000m;
}
