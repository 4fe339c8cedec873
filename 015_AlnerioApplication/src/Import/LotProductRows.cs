namespace Alnerio.Application.Import;

// this lot's own product rows in file order, indexed by name, barcode
// and the identity an update row targets
internal sealed class LotProductRows
{
    private readonly List<ImportWorkRow> rows = [];
    private readonly Dictionary<string, List<int>> byName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<int>> byCode = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, List<int>> byTarget = [];
    private readonly Dictionary<Guid, ImportWorkRow> byId = [];
    private readonly Dictionary<string, LotIdentities> found = new(StringComparer.Ordinal);

    public LotProductRows(IEnumerable<ImportWorkRow> liveProductRows)
    {
        foreach (var row in liveProductRows)
        {
            // Positions index into rows, so each is taken before the row is added.
            var at = rows.Count;
            rows.Add(row);
            byId[row.Id] = row;
            // Distinct keeps a row whose two names share one key from being listed twice under
            // that key.
            foreach (var name in new[] { ImportMatcher.Key(row.Cell("product.nameAr")),
                                         ImportMatcher.Key(row.Cell("product.nameEn")) }.Distinct())
                Add(byName, name, at);
            Add(byCode, ImportMatcher.CodeKey(row.Cell("product.barcode")), at);
            if (row.Action == "update" && row.Resolution.TargetId is { } target)
                Add(byTarget, target, at);
        }
    }

    private static void Add<TKey>(Dictionary<TKey, List<int>> index, TKey key, int at)
    {
        // Empty keys are never indexed, so a row without a barcode or name can't match every other
        // blank one.
        if (key is string text && text.Length == 0) return;
        if (!index.TryGetValue(key, out var positions)) index[key] = positions = [];
        positions.Add(at);
    }

    // one row of the lot by its identity
    public ImportWorkRow? Row(Guid id) => byId.GetValueOrDefault(id);

    // the identities a written name stands for in this lot, cached per name
    public LotIdentities Identities(string name, ImportLookups lookups)
    {
        // The cache is keyed by the name as written, not by its normalized key, so spellings that
        // normalize alike are resolved separately.
        if (!found.TryGetValue(name, out var identities))
            found[name] = identities = LotIdentities.Of(this, name, lookups);
        return identities;
    }

    /// <summary>
    /// the lot's rows a written name can mean: rows named alike, rows barcoded
    /// alike, and update rows targeting one of the saved identities, in file order
    /// </summary>
    public List<ImportWorkRow> Matching(string name, IReadOnlyList<Guid> saved)
    {
        // SortedSet merges the three lookups without duplicates and yields positions ascending, so
        // a row found by name and by barcode appears once and the result stays in file order.
        var positions = new SortedSet<int>();
        if (byName.TryGetValue(ImportMatcher.Key(name), out var named)) positions.UnionWith(named);
        if (byCode.TryGetValue(ImportMatcher.CodeKey(name), out var coded)) positions.UnionWith(coded);
        foreach (var id in saved)
            if (byTarget.TryGetValue(id, out var kept)) positions.UnionWith(kept);
        return [.. positions.Select(i => rows[i])];
    }
}
