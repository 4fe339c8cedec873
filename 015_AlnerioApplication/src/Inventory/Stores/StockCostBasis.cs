namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// The single implementation of the stock cost-basis rule, as one named,
/// pure function over <see cref="Row"/>s — one row per stocking point that
/// holds stock for the product, so no store- or branch-wide stock-row
/// pull happens here.
///
/// Rule: the STOCK-WEIGHTED average over rows with
/// positive stock ⇒ <c>Σ(Stock×Cost)/Σ(Stock)</c>, 4 d.p.; when NO row
/// has stock, the plain mean of the selling-point costs (falling back to
/// every row when no selling point qualifies), 4 d.p.  Zero rows ⇒
/// <see cref="decimal.Zero"/>.
/// </summary>
public static class StockCostBasis
{
    /// <summary>One stocking point's contribution to the basis.</summary>
    /// <param name="Stock">The point's on-hand stock (may be ≤ 0 — only
    /// strictly positive rows weight the weighted average).</param>
    /// <param name="Cost">That point's <c>CostPrice</c>.</param>
    /// <param name="Selling">That point's <c>SellingPoint</c> flag.</param>
    public readonly record struct Row(decimal Stock, decimal Cost, bool Selling);

    /// <summary>Computes the cost basis over the given stocking-point
    /// rows (one per point holding stock for the product).</summary>
    public static decimal Of(IReadOnlyCollection<Row> rows)
    {
        // No stocking points gives zero rather than dividing by zero or averaging an empty set.
        if (rows.Count == 0) return 0m;

        // Zero or negative stock is excluded, so oversold points cannot drag the weight. Example:
        // stocks 10 at 2.00 and 30 at 4.00 give (20+120)/40 = 3.5000.
        decimal totalStock = rows.Where(r => r.Stock > 0).Sum(r => r.Stock);
        if (totalStock > 0m)
            return Math.Round(
                rows.Where(r => r.Stock > 0).Sum(r => r.Stock * r.Cost) / totalStock,
                4, MidpointRounding.AwayFromZero);

        // With no stock anywhere, selling points' costs are averaged unweighted; if none is a
        // selling point, every row counts, so the average never runs on an empty set.
        var selling = rows.Where(r => r.Selling).ToList();
        IReadOnlyCollection<Row> source = selling.Count > 0 ? selling : rows;
        return Math.Round(source.Average(r => r.Cost), 4, MidpointRounding.AwayFromZero);
    }
}
