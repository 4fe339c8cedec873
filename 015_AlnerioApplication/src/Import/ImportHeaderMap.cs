namespace Alnerio.Application.Import;

using Alnerio.Domain.Common;

/// <summary>
/// Header matching shared by the places an upload looks at one. It lives in Application rather
/// than in a handler so the chooser is testable and so callers do not have to re-derive what it
/// decided.
/// </summary>
public static class ImportHeaderMap
{
    /// <summary>
    /// The header that, on a product sheet, marks the recognised name column as a reference to a product.
    /// </summary>
    public const string ProductReferenceHeader = "Product";

    public static Dictionary<int, string> Map(ImportSheet sheet, IReadOnlyList<string> headers)
    {
        // More than 30 headers is refused outright, before any matching, for every sheet kind.
        if (headers.Count > 30)
        {
            throw new DomainException("IMPORT_TOO_MANY_COLUMNS", $"At most {30} columns.")
            { Details = new { max = 30 } };
        }

        // The first column that names a field wins. Later columns with the same name are ignored
        // rather than overriding it, which keeps a re-read deterministic.
        var map = new Dictionary<int, string>();
        for (var index = 0; index < headers.Count; index++)
        {
            var column = sheet.FindByHeader(headers[index]);
            // ContainsValue scans the map, so a row of 30 headers costs at most 30 × 30 checks.
            if (column is not null && !map.ContainsValue(column.Id))
            {
                map[index] = column.Id;
            }
        }

        return map;
    }

    /// <summary>
    /// The sheet whose required columns are all present, with the most columns recognised as a
    /// tie-breaker. Null when no sheet qualifies, unless <paramref name="relaxed"/> allows a fallback.
    /// </summary>
    public static ImportSheet? Choose(IReadOnlyList<string> headers, bool relaxed = false)
    {
        var matches = ImportColumns.All
                .Select(s => (Sheet: s, Ids: Map(s, headers).Values.ToHashSet()))
                .ToList();

        // Sheets missing any required column drop out; among the rest the one recognising most
        // columns wins, and on a tie the earlier sheet in ImportColumns.All.
        var chosen = matches
                .Where(m => m.Sheet.Columns.Where(c => c.Required).All(col => m.Ids.Contains(col.Id)))
                .OrderByDescending(m => m.Ids.Count)
                .Select(m => m.Sheet)
                .FirstOrDefault();
        // Without relaxed, no qualifying sheet yields null; the fallbacks below apply only when
        // relaxed is true.
        if (chosen is not null || !relaxed)
        {
            return chosen;
        }

        // No sheet qualifies. The lot sheet is taken when its product column and a lot-only column
        // are recognised and no other sheet recognises a column the lot sheet does not.
        var lots = Map(ImportColumns.Lots, headers);
        // True when some other sheet recognises a header position the lot sheet does not, meaning
        // the row holds columns from outside the lot sheet.
        var inOtherSheet = ImportColumns.All
                .Where(s => s.Key != "lot")
                .SelectMany(s => Map(s, headers).Keys)
                .Any(index => !lots.ContainsKey(index));

        if (lots.ContainsValue("lot.product")
            && NamesLotOnlyColumn(lots)
            && !inOtherSheet)
        {
            return ImportColumns.Lots;
        }

        // Otherwise the sheet whose Arabic name column is recognised, with the most columns
        // recognised as a tie-breaker.
        return matches
                .Where(x => x.Ids.Contains(x.Sheet.Key + ".nameAr"))
                .OrderByDescending(x => x.Ids.Count)
                .Select(x => x.Sheet)
                .FirstOrDefault();
    }

    /// <summary>Whether a batch number or expiry date column was recognised.</summary>
    private static bool NamesLotOnlyColumn(Dictionary<int, string> lots) =>
            lots.Values.Any(id => id is "lot.batchNumber" or "lot.expiryDate");

    /// <summary>
    /// A sheet other than the lot sheet that carries a lot-only column (batch number or expiry
    /// date) is refused rather than carried through.
    /// </summary>
    public static void EnsureNoStrayLotColumns(ImportSheet sheet, IReadOnlyList<string> headers)
    {
        // Checked against the lot sheet's mapping even when the chosen sheet is another, so a
        // batch or expiry column anywhere in the header row is refused.
        if (sheet.Key != "lot" && NamesLotOnlyColumn(Map(ImportColumns.Lots, headers)))
        {
            throw new DomainException("IMPORT_LOT_COLUMNS_MIXED", "This sheet has lot columns next to other columns.");
        }
    }

    /// <summary>
    /// Whether, on a product sheet, the recognised Arabic name column is the one headed Product.
    /// </summary>
    public static bool NamesByReference(
        ImportSheet sheet, IReadOnlyList<string> headers, IReadOnlyDictionary<int, string> map) =>
            sheet.Key == "product" && map.Any(m => m.Value == "product.nameAr"
                                                   && m.Key < headers.Count
                                                   && ImportColumns.NormalizeHeader(headers[m.Key])
                                                           == ImportColumns.NormalizeHeader(ProductReferenceHeader));
}
