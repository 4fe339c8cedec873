using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Import;

// The importer writes straight to entities rather than through the create
// handlers, because those handlers insert one row per command — a 20,000-row
// sheet would be 20,000 round trips and 20,000 inventory documents. The small
// price is that these string->enum rules are restated here instead of obtained
// from `Enum.TryParse` helpers that the application layer does not expose.
public static class ImportRules
{
    /// <summary>
    /// Case-insensitive, so a lookup finds "stocked" and Canonical can hand back the stored
    /// spelling "Stocked".
    /// </summary>
    public static readonly HashSet<string> ItemTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Stocked", "NonStocked", "Service"
    };

    public static readonly HashSet<string> TrackingModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Basic", "Batch", "Serial"
    };

    public static readonly HashSet<string> CostingMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "WeightedAverage", "FIFO", "FEFO"
    };

    // One folded comparison instead of IndexOf: "weightedaverage" arrives in
    // real workbooks from other systems.
    public static string Canonical(HashSet<string> set, string value) =>
        set.TryGetValue(value, out var canonical) ? canonical : value;

    // How a product is weighed and sold, read by the enum's own name in any
    // case.
    public static bool TryParseSoldBy(string? value, out ProductSoldBy soldBy)
    {
        // The out value is set before any return, so an empty cell reports success with
        // default(ProductSoldBy).
        soldBy = default;
        if (string.IsNullOrWhiteSpace(value))
            return true; // absent -> the importer's own default, not an error

        var raw = value.Trim();

        // A bare number must not silently become an enum by integer cast: a
        // column of stray 1s would otherwise import as every product sold by
        // weight. Read what the workbook says, as text, or not at all.
        if (!Enum.TryParse(raw, ignoreCase: true, out soldBy) ||
            !Enum.IsDefined(typeof(ProductSoldBy), soldBy) ||
            int.TryParse(raw, out _))
        {
            // This rejects an unknown name, a numeric string that parses to an undefined value,
            // and any plain integer, even one that names a defined member.
            return false;
        }

        return true;
    }

    // The stock unit a product is sold in, when the workbook leaves the column
    // out. The unit belongs to the product once, not to each sale line.
    public static string BaseUnitNameFor(ProductSoldBy soldBy) => soldBy switch
    {
        ProductSoldBy.Weight => "kg",
        ProductSoldBy.Length => "m",
        _ => "pcs"
    };

    /// <summary>
    /// This is the longest PLU the scale field is taken to carry; IsScaleCode measures it after the
    /// digits are folded.
    /// </summary>
    public const int MaxScaleCodeLength = 16;

    // Digits only, and short enough for the scale to carry in its own PLU
    // field, folding digits first so an Arabic-Indic code the spreadsheet
    // wrote is accepted rather than bounced by a test that only understands
    // Latin ones.
    public static bool IsScaleCode(string code)
    {
        var digits = ScaleBarcode.FoldDigits(code);
        // An empty code passes this test, since All is true on no characters. The validator only
        // calls it for a non-empty cell.
        return digits.Length <= MaxScaleCodeLength && digits.All(char.IsAsciiDigit);
    }
}
