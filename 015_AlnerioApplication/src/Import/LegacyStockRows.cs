/*
 * Marks product-sheet rows shaped like old quantity-and-cost imports. When such a row's reference
 * value matches no existing product, it records a reader problem, and an all-digit value is moved
 * into the barcode column.
 */
namespace Alnerio.Application.Import;

/// <summary>
/// Recognises import files produced before quantity and price were removed
/// from product imports. Those rows must not create, update, reactivate or
/// inherit a catalogue identity until the caller confirms which action to
/// apply.
/// </summary>
public static class LegacyStockRows
{
    private static readonly HashSet<string> StockColumns = new(StringComparer.Ordinal)
    {
        "product.nameAr", "product.openingQuantity", "product.unitCost",
    };

    public static bool IsOldStockRow(ImportWorkRow row)
    {
        // Every present or ignored column must be one of the three stock columns. For example,
        // nameAr plus openingQuantity qualifies, but adding product.price does not.
        return row.Resolution.ProductReference &&
            row.Cells.Keys.Concat(row.Resolution.IgnoredColumns ?? Array.Empty<string>()).All(StockColumns.Contains);
    }

    public static void Prepare(IEnumerable<ImportWorkRow> rows, ImportLookups lookups)
    {
        foreach (var row in rows.Where(r => r.Sheet == "product" && IsOldStockRow(r)))
        {
            // The flag is set even when the reference matches a product, so every such row waits
            // for the caller's confirmation.
            row.Resolution = row.Resolution with { OldStockRow = true };
            var value = row.Cell("product.nameAr");
            if (value is not null &&
                ImportMatcher.ProductByReference(lookups.Index, null, value, null).Kind == ImportMatchKind.None)
            {
                // "6281001234567" is all digits, so it is treated as a barcode; "Tea" stays a
                // name.
                var barcode = value.All(char.IsDigit);
                if (barcode)
                {
                    // The name key is kept but holds null, so the digits are read only as a
                    // barcode.
                    row.Cells["product.nameAr"] = null!;
                    row.Cells["product.barcode"] = value;
                }
                // The new problem is appended after any earlier reader problems. The unmatched
                // value is carried along for the message text.
                row.Resolution = row.Resolution with
                {
                    ReferenceBarcode = barcode,
                    ReaderProblems = (row.Resolution.ReaderProblems ?? Array.Empty<ImportProblem>())
                        .Append(new ImportProblem("product.nameAr", "IMPORT_LEGACY_PRODUCT_UNKNOWN",
                            new Dictionary<string, string> { ["value"] = value }))
                        .ToArray(),
                };
            }
        }
    }
}
