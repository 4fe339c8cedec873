namespace Alnerio.Application.Import;

/// <summary>
/// Everything an import needs that comes from the database: live masters (resolved
/// by name/code), the allowed units, the categories, the current live stock and the sales facts.
/// </summary>
public sealed class ImportLookups
{
    public ImportLookups(
        IReadOnlyList<LookupProduct> products,
        IReadOnlyList<LookupItem> items,
        IReadOnlyList<LookupUnit> units,
        IReadOnlyList<LookupCategory> categories,
        IReadOnlyDictionary<Guid, decimal> stockInStore,
        ImportSaleFacts? saleFacts = null,
        DateOnly? today = null)
    {
        Products = products;
        Items = items;
        Units = units;
        Categories = categories;
        StockInStore = stockInStore;
        // A missing sales-facts argument becomes the shared empty instance, so readers of
        // SaleFacts never need a null check.
        SaleFacts = saleFacts ?? ImportSaleFacts.Empty;
        Today = today;
    }

    public IReadOnlyList<LookupProduct> Products { get; }
    public IReadOnlyList<LookupItem> Items { get; }
    public IReadOnlyList<LookupUnit> Units { get; }
    public IReadOnlyList<LookupCategory> Categories { get; }
    public IReadOnlyDictionary<Guid, decimal> StockInStore { get; }
    public ImportSaleFacts SaleFacts { get; }
    public DateOnly? Today { get; }

    private ImportIndex? index;
    /// <summary>
    /// Built on first use and then reused; later changes to the lists held here would not reach an
    /// index already built.
    /// </summary>
    public ImportIndex Index => index ??= new ImportIndex(Products, Items, Categories);

    /// <summary>
    /// A category's readable name — Arabic preferred, English otherwise; blank id or one
    /// that isn't a live category yields no name.
    /// </summary>
    public string? CategoryName(Guid? id)
    {
        if (id is not Guid gotId || Index.Category(gotId) is not LookupCategory c) return null;
        // A whitespace-only Arabic name counts as missing, so an English name is shown instead,
        // and that can itself be null.
        return string.IsNullOrWhiteSpace(c.NameAr) ? c.NameEn : c.NameAr;
    }

    /// <summary>
    /// A category's ENGLISH name, or null when the id is blank, isn't a live category,
    /// or the category has no English name.
    /// </summary>
    public string? CategoryNameEn(Guid? id) =>
        id is Guid gotId && Index.Category(gotId) is LookupCategory c && !string.IsNullOrWhiteSpace(c.NameEn)
            ? c.NameEn
            : null;

    /// <summary>
    /// A unit by its name <b>or</b> its Arabic name, compared case-insensitively on the
    /// trimmed cell text, or null.
    /// </summary>
    public LookupUnit? FindUnit(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        // The name is trimmed before matching, so " kg " finds "kg"; the first unit whose Name or
        // NameAr matches wins.
        var key = ImportCells.TrimCell(name)!;
        return Units.FirstOrDefault(u =>
            string.Equals(u.Name, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.NameAr, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A unit by id, or null when no live unit carries it.</summary>
    public LookupUnit? UnitById(Guid id) => Units.FirstOrDefault(u => u.Id == id);

    /// <summary>
    /// The accepted units for an "allowed units" cell or error — <paramref name="among"/>
    /// when a sheet names an explicit allow-list, every live unit otherwise.
    /// </summary>
    public string AllowedUnits(IEnumerable<LookupUnit>? among = null) =>
        string.Join("، ", (among ?? Units).Select(u => u.NameAr == u.Name ? u.Name : $"{u.NameAr} ({u.Name})"));
}
