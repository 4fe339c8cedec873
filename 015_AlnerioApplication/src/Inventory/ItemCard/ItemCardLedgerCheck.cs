namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// The per-store ledger-integrity check: for every store of the branch, the stock
/// ledger balance must equal the stock_level balance. Matches / Differs /
/// NotEvaluated (BR-007-6). Pure over its own inputs.
/// </summary>
public static class ItemCardLedgerCheck
{
    /// <summary>NUMERIC(12,4) — exact equality is wrong once this sums many rows (BR-007-6).</summary>
    public const decimal Tolerance = 0.0001m;

    public static ItemCardLedgerCheckDto Evaluate(
        bool rangeReachesToday,
        IReadOnlyDictionary<Guid, decimal> ledgerByStore,
        IReadOnlyDictionary<Guid, decimal> stockByStore,
        IReadOnlyDictionary<Guid, ItemCardStoreName> stores,
        // BR-007-2g: only consulted on the no-store-row fallback below, so a fully
        // named branch never reaches these. They let the fallback carry the real
        // branch rather than Guid.Empty; omitting them defaults both to null.
        IReadOnlyDictionary<Guid, Guid>? branchByStore = null,
        IReadOnlyDictionary<Guid, string>? branchNames = null)
    {
        // A ledger/stock comparison only holds when the range ends today, because stock_level
        // reflects the current balance, not the balance at the range end.
        if (!rangeReachesToday)
        {
            return new ItemCardLedgerCheckDto("NotEvaluated", []);
        }

        // Union of both key sets so a store present on only one side still appears; its missing
        // side counts as zero, e.g. ledger 5, no stock row gives Difference 5.
        var differences = ledgerByStore.Keys
            .Union(stockByStore.Keys)
            .Select(storeId =>
            {
                var ledger = ledgerByStore.TryGetValue(storeId, out var l) ? l : 0m;
                var stock = stockByStore.TryGetValue(storeId, out var s) ? s : 0m;
                // A store with no named row falls back to an identity built from the optional
                // branch maps.
                var identity = stores.TryGetValue(storeId, out var store)
                    ? store
                    : UnnamedStore(storeId, branchByStore, branchNames);
                return new ItemCardBranchDifferenceDto(
                    identity.BranchId,
                    identity.BranchName,
                    ledger,
                    stock,
                    Difference: ledger - stock,
                    StoreId: storeId,
                    StoreName: identity.StoreName);
            })
            .Where(d => Math.Abs(d.Difference) > Tolerance)
            // Deterministic order — branch then store — so the breakdown never
            // reshuffles between two refreshes of the same card and the drill-down
            // selection (S-07-05 / EC-07-06) is stable (BR-007-6f).
            .OrderBy(d => d.BranchName, StringComparer.Ordinal)
            .ThenBy(d => d.StoreName, StringComparer.Ordinal)
            .ToList();

        // Matches only when no store exceeds Tolerance; an empty branch with no rows also yields
        // Matches.
        return new ItemCardLedgerCheckDto(
            differences.Count == 0 ? "Matches" : "Differs",
            differences);
    }

    /// <summary>
    /// BR-007-2g/EC-007-16 — identity for a store that has no named store row.
    /// Prefers the real branch when the caller supplied one, and falls back to
    /// Guid.Empty/string.Empty otherwise; the store name is left empty.
    /// </summary>
    private static ItemCardStoreName UnnamedStore(
        Guid storeId,
        IReadOnlyDictionary<Guid, Guid>? branchByStore,
        IReadOnlyDictionary<Guid, string>? branchNames)
    {
        var branchId = branchByStore is not null && branchByStore.TryGetValue(storeId, out var b)
            ? b
            : Guid.Empty;
        // When the branch is unknown this looks up Guid.Empty, which normally misses and yields an
        // empty name.
        var branchName = branchNames is not null && branchNames.TryGetValue(branchId, out var n)
            ? n
            : string.Empty;
        return new ItemCardStoreName(branchId, branchName, string.Empty);
    }
}
