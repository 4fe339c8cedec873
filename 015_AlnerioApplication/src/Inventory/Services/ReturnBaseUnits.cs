using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Resolves the per-return <c>base_units_per_line_unit</c> multiplier the
/// drawn-item return path uses to (a) stock the customer's drawn units back
/// into the tank on acceptance and (b) refuse a return once the base yield
/// exceeds it (the accounting reversal cap).
///
/// The factor only applies when the catalog product's current inventory item
/// is the item the return was stocked against. It is then the sale line's
/// drawn unit factor when that is positive, otherwise the product's
/// inventory_unit_factor when that is positive. In every other case it is 1
/// (write units exactly as before).
/// </summary>
public static class ReturnBaseUnits
{
    /// <summary>Standalone base multiplier for a single return.</summary>
    public static async Task<decimal> FactorAsync(
        ITenantDbContext db, CustomerReturn r, CancellationToken ct)
    {
        var map = await FactorsAsync(db, new[] { r }, ct);
        // Falls back to 1 so a caller never sees a missing key.
        return map.GetValueOrDefault(r.Id, 1m);
    }

    /// <summary>Base yield (quantity × base_units_per_line_unit) for a single return.</summary>
    public static async Task<decimal> QuantityAsync(
        ITenantDbContext db, CustomerReturn r, CancellationToken ct)
        => r.QuantityReturned * await FactorAsync(db, r, ct);

    /// <summary>Bulk resolve the return-time factor per return (keyed by return id).</summary>
    public static async Task<Dictionary<Guid, decimal>> FactorsAsync(
        ITenantDbContext db, IReadOnlyCollection<CustomerReturn> returns, CancellationToken ct)
    {
        // Every return starts at 1, so a return whose line or product is not found still gets a
        // factor. Duplicate return ids make ToDictionary throw.
        var factors = returns.ToDictionary(r => r.Id, _ => 1m);

        var lineIds = returns.Select(r => r.OrderLineId).Distinct().ToList();
        if (lineIds.Count == 0) return factors;

        // One bulk lookup instead of resolving each return's line one at a time.
        var data = await db.OrderLines.AsNoTracking()
            .Where(o => lineIds.Contains(o.Id))
            .Join(db.Products.AsNoTracking(),
                o => o.ProductId,
                p => p.Id,
                (o, p) => new
                {
                    LineId = o.Id,
                    p.InventoryItemId,          // product CURRENT inventory item (nullable)
                    p.InventoryUnitFactor,      // product CURRENT factor
                    o.DrawnUnitFactor,          // sale line drawn factor (nullable)
                })
            .ToListAsync(ct);

        foreach (var r in returns)
        {
            // Lines are unique by id after the join, so the first match is the only one.
            var line = data.FirstOrDefault(x => x.LineId == r.OrderLineId);
            if (line is null) continue;
            // Applies the factor only when the product's current inventory item matches the item
            // the return was stocked against; a null on one side and a value on the other counts
            // as a mismatch, so the return keeps 1.
            if (line.InventoryItemId != r.InventoryItemId) continue;

            // Drawn factor when positive, else product current factor when positive, else 1.
            var f = line.DrawnUnitFactor is > 0 ? line.DrawnUnitFactor.Value : line.InventoryUnitFactor;
            // A zero or negative product factor leaves the default 1, e.g. drawn null, product 0
            // gives 1; drawn 6 gives 6 regardless of product.
            if (f > 0) factors[r.Id] = f;
        }

        return factors;
    }
}
