using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Import;

// How one spreadsheet row lines up with what is already in the database.
public sealed record ImportMatch(ImportMatchKind Kind, Guid? TargetId, IReadOnlyList<Guid> Candidates)
{
    /// <summary>
    /// Zero ids is the shared None instance; exactly one is a Single with that id as the target;
    /// two or more are Ambiguous with no target, and the caller must choose among the candidates
    /// rather than update one.
    /// </summary>
    public static ImportMatch From(IReadOnlyList<Guid> ids) => ids.Count switch
    {
        0 => None,
        1 => new ImportMatch(ImportMatchKind.Single, ids[0], ids),
        _ => new ImportMatch(ImportMatchKind.Ambiguous, null, ids)
    };

    /// <summary>
    /// One shared empty match, so every lookup that finds nothing returns the same value with an
    /// empty candidate list.
    /// </summary>
    public static readonly ImportMatch None = new(ImportMatchKind.None, null, []);
}

// Decides whether an import row is the same row as one already in the database,
// so re-importing a workbook does not create a second copy of anything.
//
// Spreadsheet cells do not match what was typed in the application most of the
// time: a number comes back as "1203.120" or "١.٢٠٠٠E+003", a name may carry
// tatweel or a different alef. Every comparison therefore goes through one
// folding first — ArabicNormalizer for names, digits folded and trimmed for
// codes. Without that a number re-import inserts every row as new, silently.
//
// Comparisons are in memory against loaded rows, never SQL LIKE.
public static class ImportMatcher
{
    // One normal form used for both building an index and looking a row up in
    // it, so the two can never disagree.
    public static string Key(string? s) => ArabicFold.Fold(s);

    // True only when both sides name the same thing. An empty value on either
    // side never matches — two rows with no name are not the same name.
    public static bool Same(string? a, string? b)
    {
        // Only the left key is tested for emptiness; if it is non-empty, an empty right key cannot
        // equal it.
        var ka = Key(a);
        return ka.Length > 0 && ka == Key(b);
    }

    // ---- Codes: barcode, SKU --------------------------------------------

    // The form a code is stored and written in. Null for an absent or blank
    // cell, which the caller must read as "no code" and match by name instead.
    //
    // This is what the import writes onto a brand-new product, so every later
    // export and re-import comes back the same: Arabic-Indic digits folded in,
    // whitespace gone. The original casing is kept — a barcode or SKU is
    // case-sensitive, and uppercase would change what scans against the shelf.
    public static string? CanonicalCode(string? s)
    {
        // A null cell returns null here instead of passing null on to TrimCell.
        if (s is null)
            return null;

        // Trimming comes first, so a cell holding only whitespace becomes null rather than an
        // empty stored code.
        var t = ImportCells.TrimCell(s);
        return t.Length == 0
            ? null
            : new string(t.Select(ArabicFold.Digit).ToArray());
    }

    // The form a code is COMPARED in, never stored: one normal form, so an
    // Arabic-Indic digit in a freshly typed SKU still lines up with a Latin one
    // read back out of the database, and the keys an index is built from agree
    // with the keys a lookup asks for. The comparison ignores case, even though
    // CanonicalCode keeps the original. Empty exactly when the code itself is
    // empty.
    public static string CodeKey(string? s) =>
        CanonicalCode(s)?.ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Both sides are compared by CodeKey, so "sku-١٢" and "SKU-12" are the same code. Two empty
    /// codes never match, just as with Same.
    /// </summary>
    public static bool SameCode(string? a, string? b)
    {
        var ka = CodeKey(a);
        return ka.Length > 0 && ka == CodeKey(b);
    }

    // ---- Locating a row -------------------------------------------------

    // Reads the same ActiveBy* surface the duplicate guard consults, so the
    // re-import dispatch can never disagree with the 409 an edit would hit. A
    // soft-deleted row at the same key is not a match either place: what is
    // there is an archived relic, and acting on it would bring back a product
    // somebody deleted.

    public static ImportMatch Product(IEnumerable<LookupProduct> products, string? barcode, string? nameAr, string? nameEn) =>
        Product(new ImportIndex(products, [], null), barcode, nameAr, nameEn);

    public static ImportMatch Product(ImportIndex index, string? barcode, string? nameAr, string? nameEn)
    {
        // A blank barcode skips the code lookup and goes straight to the names. A barcode that is
        // present but unknown also falls through to the names.
        if (CodeKey(barcode).Length > 0)
        {
            var byCode = index.ActiveProductsByBarcode(barcode!);
            // A barcode hit returns at once, even when it finds several products; the names are
            // then never consulted, so a barcode clash shows up as Ambiguous.
            if (byCode is { Count: > 0 })
                return ImportMatch.From(byCode.Select(p => p.Id).ToList());
        }

        // From here the match rests on names alone, and an empty list yields ImportMatch.None.
        return ImportMatch.From(index.ActiveProductsByNames(nameAr, nameEn).Select(p => p.Id).ToList());
    }

    // One spreadsheet column, two jobs.
    //
    // The workbook's product column has been named two things in its history:
    // the barcode, as the template promises a code and the file carries, and
    // the product NAME, as the importer was first written to read it. Files in
    // the wild were generated against either, so a column called "barcode" or
    // "الباركود" counts as the barcode first and AS THE NAME second.
    //
    // Code first, then name; then the name across the code field as well as the
    // name one, so a name that really is a barcode is never created twice on a
    // second run.
    public static ImportMatch ProductByReference(
        ImportIndex index, string? barcode, string? reference, string? nameEn)
    {
        // The barcode column is tried before the reference column; the first value that hits any
        // active product decides the match.
        foreach (var value in new[] { barcode, reference })
        {
            // A blank value is skipped without a lookup, so an empty barcode cell still lets the
            // reference be tried as a code.
            if (CodeKey(value).Length == 0)
                continue;

            var byCode = index.ActiveProductsByBarcode(value!);
            if (byCode is { Count: > 0 })
                return ImportMatch.From(byCode.Select(p => p.Id).ToList());
        }

        // The reference is matched as a single name, and the English name's hits are appended
        // after it. The Contains check keeps a product found by both from being counted twice,
        // which would otherwise make a lone match look Ambiguous.
        var ids = index.ActiveProductsNamed(reference).Select(p => p.Id).ToList();
        foreach (var p in index.ActiveProductsByNames(null, nameEn))
            if (!ids.Contains(p.Id))
                ids.Add(p.Id);

        return ImportMatch.From(ids);
    }

    public static ImportMatch Item(IEnumerable<LookupItem> items, string? sku, string? nameAr, string? nameEn) =>
        Item(new ImportIndex([], items, null), sku, nameAr, nameEn);

    public static ImportMatch Item(ImportIndex index, string? sku, string? nameAr, string? nameEn)
    {
        // This follows the same order as Product: SKU first, and the names only when there is no
        // SKU or it finds nothing active.
        if (CodeKey(sku).Length > 0)
        {
            var bySku = index.ActiveItemsBySku(sku!);
            if (bySku is { Count: > 0 })
                return ImportMatch.From(bySku.Select(i => i.Id).ToList());
        }

        return ImportMatch.From(index.ActiveItemsByNames(nameAr, nameEn).Select(i => i.Id).ToList());
    }

    // A single-name match, for the two onward chains that carry no code: the
    // RECIPE sheet joins a row on dish + ingredient + quantity + UOM when the
    // workbook names no recipe, and the LOT sheet joins on product + batch
    // when it names none. There is no code to match on there, so the comparison
    // is the normalized name the rest of the importer already trusts.
    public static ImportMatch ProductByName(IEnumerable<LookupProduct> products, string? name) =>
        ProductByName(new ImportIndex(products, [], null), name);

    /// <summary>
    /// There is no code path here, so several active products with the same folded name come back
    /// as Ambiguous rather than as a pick.
    /// </summary>
    public static ImportMatch ProductByName(ImportIndex index, string? name) =>
        ImportMatch.From(index.ActiveProductsNamed(name).Select(p => p.Id).ToList());

    public static ImportMatch ItemByName(IEnumerable<LookupItem> items, string? name) =>
        ItemByName(new ImportIndex([], items, null), name);

    public static ImportMatch ItemByName(ImportIndex index, string? name) =>
        ImportMatch.From(index.ActiveItemsNamed(name).Select(i => i.Id).ToList());

    // A join is only safe when every candidate really is the same recipe.
    //
    // Every spreadsheet number travels to the database as a decimal(18,4) and
    // comes back at that scale: 0.5, 0.50 and 0.5000 are one stored value.
    // Rendering each row's stored components and comparing the multiset is what
    // lets a file exported yesterday join to itself today, while rows that
    // differ in any real component keep distinct fingerprints. Including the
    // ingredient is what stops two different ingredients' rows being conflated
    // when they coincidentally agree on dish, quantity and unit.
    //
    // The rows are assumed to belong to one dish — that is what was looked up.
    public static string RecipeFingerprint(IEnumerable<(Guid Ingredient, decimal Quantity, Guid Uom)> rows)
    {
        // Each line is ingredient|quantity|unit, with the Guids in "N" form and the quantity with
        // trailing zeros dropped. Ordinal sorting makes the result ignore row order, while a
        // repeated line still counts twice. For example, 0.5000 of ingredient A in unit U renders
        // as "A|0.5|U" in every run.
        var lines = rows
            .Select(r => $"{r.Ingredient:N}|{Normal(r.Quantity)}|{r.Uom:N}")
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        // No rows give an empty fingerprint rather than the hash of an empty string, so callers
        // can tell "no recipe" from a real one.
        if (lines.Count == 0)
            return string.Empty;

        // The lines are joined with ';' before hashing; neither ';' nor '|' can occur in an "N"
        // Guid or an invariant number, so distinct multisets cannot run together into the same
        // text.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(';', lines))));
    }

    /// <summary>
    /// The 28 optional places cover decimal's full scale, so no digit is rounded away; only
    /// trailing zeros and a bare point are dropped: 2.5000 gives "2.5" and 3.0 gives "3".
    /// </summary>
    private static string Normal(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);
}
