using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Works out the unit cost for a stock row that is new to a store, so that the row
/// does not start at the "no cost recorded" value of 0. The row inherits the cost the
/// item already carries elsewhere: first the CurrentStock-weighted mean of its rows at
/// the other stores of the same branch; failing that, the per-base-unit cost of its most
/// recent receive movement with a positive quantity and cost. Only when the item has no
/// such cost history does the result stay 0.
/// </summary>
public static class NewStockRowCost
{
    /// <summary>
    /// Result is at least 0 and rounded to 4 places, half away from zero; 0 is returned only when
    /// neither source yields a cost.
    /// </summary>
    public static async Task<decimal> ForAsync(
        ITenantDbContext db, Guid tenantId, Domain.Inventory.StoreRef store,
        Guid inventoryItemId, CancellationToken ct)
    {
        var at = store.Require();

        // Rows with no stock are filtered out so they carry no weight; the target store itself is
        // excluded so its own zero-cost row cannot pull the mean down.
        var others = await db.BranchStocks.AsNoTracking()
            .Where(b => b.TenantId == tenantId
                     && b.BranchId == at.BranchId
                     && b.InventoryItemId == inventoryItemId
                     && b.StoreId != at.StoreId
                     && b.CurrentStock > 0)
            .Select(b => new { b.CurrentStock, b.CostPrice })
            .ToListAsync(ct);

        // Weighted mean example: 10 units at 2.00 and 30 at 4.00 give (20+120)/40 = 3.50.
        var sum = others.Sum(o => o.CurrentStock);
        var mean = sum > 0
            ? Math.Round(others.Sum(o => o.CurrentStock * o.CostPrice) / sum, 4,
                MidpointRounding.AwayFromZero)
            : 0m;
        if (mean > 0)
            return mean;

        // No stock cost at the branch's other stores — fall back to the last typed-cost receive.
        var last = await db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId
                     && m.InventoryItemId == inventoryItemId
                     && m.Type == "Receive"
                     && m.QuantityInBaseUnit > 0
                     && m.CostPerUnit > 0)
            .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id)
            // `Quantity` (what the bill carried) NOT `QuantityInBaseUnit` (×21 for
            // carton) — the CostPerUnit the movement stores is per the bill's unit,
            // so summing base units would scale 21× and downstream × QuantityInBaseUnit
            // would land ~441× overstated.
            .Select(m => new { m.CostPerUnit, m.Quantity, m.QuantityInBaseUnit })
            .FirstOrDefaultAsync(ct);

        // Converts the bill-unit cost to a base-unit cost: 2 cartons at 42.00 over 42 base units
        // give 2.00. QuantityInBaseUnit is filtered above 0, so no division by zero.
        return last is null ? 0m : Math.Max(0m, Math.Round(
            last.CostPerUnit * last.Quantity / last.QuantityInBaseUnit, 4, MidpointRounding.AwayFromZero));
    }
}
