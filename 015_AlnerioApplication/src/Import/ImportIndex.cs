using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Import;

/// <summary>
/// The import's lookup index over the live catalogue, built once from the
/// supplied products, items and categories and only read afterwards. Names are
/// matched on <see cref="ImportMatcher.Key"/> and codes on
/// <see cref="ImportMatcher.CodeKey"/>. Product maps hold active products only;
/// item SKU and barcode buckets are also kept unfiltered, next to the
/// active-only maps.
/// </summary>
public sealed class ImportIndex
{
    // Unfiltered by id: every product, active or not, can be looked up by id.
    private readonly Dictionary<Guid, LookupProduct> productById = new();
    private readonly Dictionary<Guid, int> productOrder = new();
    // Active NAMEd products are the only name target (a name implies active) …
    private readonly Dictionary<string, List<LookupProduct>> activeProductByNameAr = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LookupProduct>> activeProductByNameEn = new(StringComparer.Ordinal);
    // … and barcode and scale-code buckets hold active products only as well.
    private readonly Dictionary<string, List<LookupProduct>> activeProductByBarcode = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LookupProduct>> activeProductByScaleCode = new(StringComparer.Ordinal);

    // Unfiltered by id: an INACTIVE item can still be looked up by its id.
    private readonly Dictionary<Guid, LookupItem> itemById = new();
    private readonly Dictionary<Guid, int> itemOrder = new();
    private readonly Dictionary<string, List<LookupItem>> activeItemByNameAr = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LookupItem>> activeItemByNameEn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LookupItem>> activeItemBySku = new(StringComparer.Ordinal);
    // Unfiltered, for bucket checks: an inactive duplicate still lands in its
    // bucket.
    private readonly Dictionary<string, List<LookupItem>> itemBySku = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LookupItem>> itemByBarcode = new(StringComparer.Ordinal);

    private readonly Dictionary<Guid, LookupCategory> categoryById = new();
    private readonly Dictionary<string, List<LookupCategory>> categoryByName = new(StringComparer.Ordinal);

    /// <summary>Products first, items second and categories last. The first
    /// record seen for an id wins; later duplicates are skipped. Categories are
    /// optional and default to none.</summary>
    public ImportIndex(
        IEnumerable<LookupProduct> products,
        IEnumerable<LookupItem> items,
        IEnumerable<LookupCategory>? categories = null)
    {
        foreach (var product in products)
        {
            if (!productById.TryAdd(product.Id, product))
            {
                continue; // first occurrence of an id wins
            }

            // Set only after TryAdd succeeds, so orders run 0..n-1 over first occurrences. Every
            // record in a product bucket has an entry here, which Union's order[id] lookup relies
            // on.
            productOrder[product.Id] = productOrder.Count;
            if (!product.IsActive)
            {
                // From here on an inactive product is reachable only through Product(id). It is in
                // no name, barcode or scale-code bucket.
                continue;
            }

            Put(activeProductByNameAr, ImportMatcher.Key(product.NameAr), product);
            Put(activeProductByNameEn, ImportMatcher.Key(product.NameEn), product);
            Put(activeProductByBarcode, ImportMatcher.CodeKey(product.Barcode), product);
            // Scale codes use ScaleBarcode.NormalizeCode rather than CodeKey. The lookup in
            // ActiveProductsByScaleCode must use the same normaliser, or keys will not meet.
            Put(activeProductByScaleCode, ScaleBarcode.NormalizeCode(product.ScaleCode), product);
        }

        foreach (var item in items)
        {
            if (!itemById.TryAdd(item.Id, item))
            {
                continue;
            }

            // Same dense ordering for items. It is read by Union when merging the two item name
            // buckets.
            itemOrder[item.Id] = itemOrder.Count;
            // SKU and barcode buckets are UNFILTERED: an inactive item still
            // lands in its bucket, while the name maps and the active SKU map
            // below hold active items only.
            Put(itemBySku, ImportMatcher.CodeKey(item.Sku), item);
            Put(itemByBarcode, ImportMatcher.CodeKey(item.Barcode), item);
            if (item.IsActive)
            {
                Put(activeItemByNameAr, ImportMatcher.Key(item.NameAr), item);
                Put(activeItemByNameEn, ImportMatcher.Key(item.NameEn), item);
                // The same SKU key goes into both itemBySku and this map. Comparing ItemsBySku
                // with ActiveItemsBySku therefore tells whether a SKU clash involves only inactive
                // items.
                Put(activeItemBySku, ImportMatcher.CodeKey(item.Sku), item);
            }
        }

        // Categories last: each category is keyed by both of its names, once
        // when both names share the same key.
        foreach (var category in categories ?? [])
        {
            if (!categoryById.TryAdd(category.Id, category))
            {
                continue;
            }

            var ar = ImportMatcher.Key(category.NameAr);
            var en = ImportMatcher.Key(category.NameEn);
            Put(categoryByName, ar, category);
            // CategoriesNamed does not go through Union, so this check is what keeps one category
            // from appearing twice in its own bucket.
            if (en != ar)
            {
                Put(categoryByName, en, category);
            }
        }
    }

    private static void Put<T>(Dictionary<string, List<T>> index, string key, T record)
    {
        // Blank names or codes are never indexed. Otherwise every record lacking a barcode or name
        // would share one bucket and read as ambiguous.
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        if (!index.TryGetValue(key, out var bucket))
        {
            // A new bucket is created and stored in the same step, so the Add below always has a
            // list.
            index[key] = bucket = [];
        }

        bucket.Add(record);
    }

    /// <summary>
    /// Shared empty results avoid an allocation per miss. Being empty, they cannot be changed
    /// through the read-only view.
    /// </summary>
    private static readonly IReadOnlyList<LookupProduct> NoProducts = [];
    private static readonly IReadOnlyList<LookupItem> NoItems = [];
    private static readonly IReadOnlyList<LookupCategory> NoCategories = [];

    /// <summary>
    /// Returns the index's own bucket list, not a copy. An empty or null-normalised key
    /// short-circuits to the shared empty list, just as Put never stores one.
    /// </summary>
    private static IReadOnlyList<T> Get<T>(Dictionary<string, List<T>> index, string key, IReadOnlyList<T> none)
        => string.IsNullOrEmpty(key) || !index.TryGetValue(key, out var bucket) ? none : bucket;

    /// <summary>Union of two buckets, ordered by the records' order in the
    /// index. Duplicate ids — a record keying both its NameAr and its NameEn to
    /// the same string — collapse to one record, so a single record can never
    /// read as ambiguous against itself.</summary>
    private static IReadOnlyList<T> Union<T>(IReadOnlyList<T> a, IReadOnlyList<T> b, Func<T, Guid> id, Dictionary<Guid, int> order)
        => b.Count == 0 ? a : a.Count == 0 ? b
            : a.Concat(b).DistinctBy(id).OrderBy(x => order[id(x)]).ToList();

    /// <summary>
    /// Returns inactive products too, and null for an unknown id.
    /// </summary>
    public LookupProduct? Product(Guid id)
        => productById.GetValueOrDefault(id);

    /// <summary>
    /// Returns inactive items too, and null for an unknown id.
    /// </summary>
    public LookupItem? Item(Guid id)
        => itemById.GetValueOrDefault(id);

    public IReadOnlyList<LookupProduct> ActiveProductsByBarcode(string barcode)
        => Get(activeProductByBarcode, ImportMatcher.CodeKey(barcode), NoProducts);

    public IReadOnlyList<LookupProduct> ActiveProductsByScaleCode(string scaleCode)
        => Get(activeProductByScaleCode, ScaleBarcode.NormalizeCode(scaleCode), NoProducts);

    /// <summary>Active products carrying the normalized NameAr OR NameEn key
    /// (one per record, in index order): a row matches either language
    /// facet.</summary>
    public IReadOnlyList<LookupProduct> ActiveProductsByNames(string nameAr, string nameEn)
        => Union(Get(activeProductByNameAr, ImportMatcher.Key(nameAr), NoProducts),
            Get(activeProductByNameEn, ImportMatcher.Key(nameEn), NoProducts), p => p.Id, productOrder);

    /// <summary>Matches a single name against both language facets.</summary>
    public IReadOnlyList<LookupProduct> ActiveProductsNamed(string name)
        => ActiveProductsByNames(name, name);

    public IReadOnlyList<LookupItem> ActiveItemsBySku(string sku)
        => Get(activeItemBySku, ImportMatcher.CodeKey(sku), NoItems);

    /// <summary>
    /// Unfiltered, so an inactive item holding this SKU still counts as a match.
    /// </summary>
    public IReadOnlyList<LookupItem> ItemsBySku(string sku)
        => Get(itemBySku, ImportMatcher.CodeKey(sku), NoItems);

    /// <summary>
    /// There is no active-only barcode map for items. Callers must check IsActive themselves.
    /// </summary>
    public IReadOnlyList<LookupItem> ItemsByBarcode(string barcode)
        => Get(itemByBarcode, ImportMatcher.CodeKey(barcode), NoItems);

    public IReadOnlyList<LookupItem> ActiveItemsByNames(string nameAr, string nameEn)
        => Union(Get(activeItemByNameAr, ImportMatcher.Key(nameAr), NoItems),
            Get(activeItemByNameEn, ImportMatcher.Key(nameEn), NoItems), i => i.Id, itemOrder);

    /// <summary>
    /// Passes the one name as both facets. A record keyed by either name is found once, thanks to
    /// the dedupe in Union.
    /// </summary>
    public IReadOnlyList<LookupItem> ActiveItemsNamed(string name)
        => ActiveItemsByNames(name, name);

    public LookupCategory? Category(Guid id)
        => categoryById.GetValueOrDefault(id);

    /// <summary>
    /// Matches either of a category's names, since both were put into this single map.
    /// </summary>
    public IReadOnlyList<LookupCategory> CategoriesNamed(string name)
        => Get(categoryByName, ImportMatcher.Key(name), NoCategories);
}

/// <summary>
/// One product's import-relevant state as read from the catalogue.
/// </summary>
public sealed record LookupProduct(
    Guid Id,
    string NameAr,
    string NameEn,
    string? Barcode,
    string? ScaleCode,
    bool IsActive,
    decimal Price,
    Guid? CategoryId,
    ProductSoldBy SoldBy,
    Guid? InventoryItemId,
    decimal UnitFactor,
    bool IsTimed,
    // The product's row version.
    uint Version,
    string? RecipeFingerprint,
    bool HasRecipe,
    int QuantityDecimals = 0,
    string UnitCode = "EA");
