namespace Alnerio.Application.Inventory.Queries.Reports;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;

/// <summary>
/// The spoke store(s) a source row's demand traces to — the per-row
/// "Store" stamp on backorders / received-NAR / dead-stock reports
/// (unified-source-routing spec §13.4).
///
/// <para>
/// A contribution bucket is keyed <c>(sourceRowId, storeId)</c>.
/// Single-store routed demand stamps the store NUMERIC+NAME;
/// legitimately-multi-store demand (a shared or customer-ship SO line with
/// several groups) surfaces every distinct resolved store in StoreNames;
/// no resolvable store leaves every field blank. A store UUID is never
/// shown as the UI value.
/// </para>
/// </summary>
public sealed record ReportRowStore(
    Guid? StoreId,
    string? StoreName,
    List<string> StoreNames)
{
    /// <summary>Stamps nothing — StoreId / StoreName stay null and StoreNames is empty.</summary>
    public static readonly ReportRowStore None =
        new(null, null, new List<string>());
}

/// <summary>
/// Rows with no contributions get no dictionary entry; Of maps them to None.
/// </summary>
internal static class ReportRowStores
{
    /// <summary>Resolve the store stamp per contributing row from a row's
    /// distinct <c>(rowId, storeId)</c> contributions.</summary>
    public static async Task<Dictionary<Guid, ReportRowStore>> ForAsync(
        ITenantDbContext db,
        IEnumerable<(Guid RowId, Guid StoreId)> contributions,
        CancellationToken ct)
    {
        // Duplicate (rowId, storeId) pairs collapse here, so a store that contributes twice to one
        // row is counted and named once.
        var pairs = contributions.Distinct().ToList();
        // Store names are fetched once for all pairs rather than per row; a store with no name in
        // the result is dropped from StoreNames.
        var names = await StoreNames.ForAsync(db, pairs.Select(p => p.StoreId), ct);

        return pairs
            .GroupBy(p => p.RowId)
            .ToDictionary(g => g.Key, g =>
            {
                // A row's distinct store count decides its shape: exactly one store fills StoreId
                // and StoreName, more than one leaves both null.
                var ids = g.Select(p => p.StoreId)
                    .Distinct()
                    .ToList();
                // Ordinal sort keeps StoreNames in a stable order regardless of contribution
                // order.
                var storeNames = ids
                    .Select(id => names.GetValueOrDefault(id))
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToList();

                // With a single store whose name does not resolve, StoreId is still set while
                // StoreName is null and StoreNames is empty.
                return ids.Count == 1
                    ? new ReportRowStore(ids[0], names.GetValueOrDefault(ids[0]), storeNames)
                    : new ReportRowStore(null, null, storeNames);
            });
    }

    /// <summary>The resolved <see cref="ReportRowStore"/> for
    /// <paramref name="itemId"/>, or <see cref="ReportRowStore.None"/> when it
    /// has no entry.</summary>
    public static ReportRowStore Of(
        Dictionary<Guid, ReportRowStore> map, Guid itemId) =>
        map.GetValueOrDefault(itemId) ?? ReportRowStore.None;
}
