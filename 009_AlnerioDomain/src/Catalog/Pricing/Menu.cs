using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Pricing;

/// <summary>
/// A named menu that limits which products a branch shows. Its entries are held as separate
/// MenuEntry rows.
/// </summary>
public class Menu : ITenantScoped
{
    public const int NameMaxLength = 100;
    public const int MaxEntries = 5000;

    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    private Menu() { }

    public static Menu Create(Guid tenantId, string nameAr, string nameEn, DateTime now, Guid? id = null)
    {
        // Names are applied after construction. A bad pair throws, and no menu is returned.
        var menu = new Menu
        {
            Id = id ?? Guid.NewGuid(),
            TenantId = tenantId,
            CreatedAt = now,
        };
        (menu.NameAr, menu.NameEn) = Names(nameAr, nameEn);
        return menu;
    }

    public void Rename(string nameAr, string nameEn, DateTime now)
    {
        (NameAr, NameEn) = Names(nameAr, nameEn);
        ModifiedAt = now;
    }

    // The Arabic name is required; an empty English name takes the Arabic one.
    private static (string Ar, string En) Names(string nameAr, string nameEn)
    {
        // Normalize returns null for an unusable pair. That null becomes the domain error here, so
        // the caller never sees a null.
        return PricingNames.Normalize(nameAr, nameEn, NameMaxLength)
            ?? throw new DomainException("MENU_NAME_INVALID", $"A name needs 1–{NameMaxLength} characters.")
            {
                Details = new { MaxLength = NameMaxLength },
            };
    }

    /// <summary>
    /// Bumps ModifiedAt when the menu's entries change but its own fields stay the same.
    /// </summary>
    public void Touch(DateTime now) => ModifiedAt = now;
}

/// <summary>
/// One line of a menu. It names either a whole category or a single product, never both and never
/// neither.
/// </summary>
public class MenuEntry : ITenantScoped
{
    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public Guid MenuId { get; private set; }

    // Exactly one of these is set: a whole category, or one product.
    public Guid CategoryId { get; private set; }
    /// <summary>
    /// The unused side holds Guid.Empty rather than null.
    /// </summary>
    public Guid ProductId { get; private set; }

    private MenuEntry() { }

    public static MenuEntry ForCategory(Guid tenantId, Guid menuId, Guid categoryId)
        => Create(tenantId, menuId, categoryId, Guid.Empty);

    public static MenuEntry ForProduct(Guid tenantId, Guid menuId, Guid productId)
        => Create(tenantId, menuId, Guid.Empty, productId);

    private static MenuEntry Create(Guid tenantId, Guid menuId, Guid categoryId, Guid productId)
    {
        // Equal emptiness means both ids are set or both are empty. Either case is rejected.
        if ((categoryId == Guid.Empty) == (productId == Guid.Empty))
        {
            throw new DomainException("MENU_ENTRY_INVALID", "A menu entry names one category or one product.");
        }

        return new MenuEntry
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            MenuId = menuId,
            CategoryId = categoryId,
            ProductId = productId,
        };
    }
}

/// <summary>
/// What one menu shows, already joined out of MenuEntry: the named products and the named
/// categories, each of which brings every product under it with it.
/// </summary>
public sealed class MenuMembership
{
    private readonly HashSet<Guid> _products;
    private readonly HashSet<Guid> _categories;
    /// <summary>
    /// Maps a category to its parent. A null parent marks a top-level category.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, Guid?> _parentOf;

    public MenuMembership(
        IEnumerable<Guid> productIds,
        IEnumerable<Guid> categoryIds,
        IReadOnlyDictionary<Guid, Guid?> parentOf)
    {
        _products = productIds.ToHashSet();
        _categories = categoryIds.ToHashSet();
        _parentOf = parentOf;
    }

    // A product is on the menu if it names itself, or names any category it sits in — or any
    // category that category sits in, so a nested category carries what it belongs to.
    public bool Includes(Guid productId, Guid? categoryId)
    {
        // A product named directly wins before any category walk.
        if (_products.Contains(productId))
        {
            return true;
        }

        // The seen set stops the walk if the parent map holds a cycle. Without it, a loop of
        // categories would spin forever.
        var seen = new HashSet<Guid>();
        var current = categoryId;
        // The walk ends at a null category, at a repeated id, or at the first listed ancestor.
        while (current is { } id && seen.Add(id))
        {
            if (_categories.Contains(id))
            {
                return true;
            }

            // A category missing from the map is treated as top-level, and the walk stops there.
            current = _parentOf.TryGetValue(id, out var parent) ? parent : null;
        }

        return false;
    }
}

/// <summary>One alternative rate per product: a BRANCH charges whichever list it was given.</summary>
public class PriceList : ITenantScoped
{
    /// <summary>
    /// The name length and entry cap match Menu's.
    /// </summary>
    public const int NameMaxLength = 100;
    public const int MaxEntries = 5000;

    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    private PriceList() { }

    public static PriceList Create(Guid tenantId, string nameAr, string nameEn, DateTime now, Guid? id = null)
    {
        var priceList = new PriceList
        {
            Id = id ?? Guid.NewGuid(),
            TenantId = tenantId,
            CreatedAt = now,
        };
        (priceList.NameAr, priceList.NameEn) = Names(nameAr, nameEn);
        return priceList;
    }

    public void Rename(string nameAr, string nameEn, DateTime now)
    {
        (NameAr, NameEn) = Names(nameAr, nameEn);
        ModifiedAt = now;
    }

    // The Arabic name is required; an empty English name takes the Arabic one.
    private static (string Ar, string En) Names(string nameAr, string nameEn)
    {
        return PricingNames.Normalize(nameAr, nameEn, NameMaxLength)
            ?? throw new DomainException("PRICE_LIST_NAME_INVALID", $"A name needs 1–{NameMaxLength} characters.")
            {
                Details = new { MaxLength = NameMaxLength },
            };
    }

    /// <summary>
    /// Bumps ModifiedAt when entries change without a rename.
    /// </summary>
    public void Touch(DateTime now) => ModifiedAt = now;
}

internal static class PricingNames
{
    // Trimmed; an empty English name takes the Arabic one. Null when the pair is unusable.
    public static (string Ar, string En)? Normalize(string nameAr, string nameEn, int max)
    {
        var ar = (nameAr ?? string.Empty).Trim();
        var en = (nameEn ?? string.Empty).Trim();
        // Only the Arabic name is required. A too-long English name fails even though an empty one
        // would be filled.
        if (ar.Length == 0 || ar.Length > max || en.Length > max)
        {
            return null;
        }

        // Example: ("Shay", "") gives ("Shay", "Shay").
        return (ar, en.Length == 0 ? ar : en);
    }
}

/// <summary>
/// One price on a list. Exactly one of three targets is priced: the product itself, a variant
/// (VariantId set), or a modifier (ModifierId set).
/// </summary>
public class PriceListEntry : ITenantScoped
{
    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public Guid PriceListId { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>Empty unless the entry prices one of the product's variants.</summary>
    public Guid VariantId { get; private set; }

    /// <summary>Empty unless the entry prices one modifier of the product; see <see cref="Kind"/>.</summary>
    public Guid ModifierId { get; private set; }
    public decimal Price { get; private set; }

    /// <summary>The product's catalogue price when the entry was written.</summary>
    public decimal BasePriceAtWrite { get; private set; }
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// A set ModifierId decides the kind first. Create already refuses entries with both a variant
    /// and a modifier.
    /// </summary>
    public PriceListEntryKind Kind => ModifierId != Guid.Empty
        ? PriceListEntryKind.Modifier
        : VariantId == Guid.Empty
            ? PriceListEntryKind.Product
            : PriceListEntryKind.Variant;

    private PriceListEntry() { }

    public static PriceListEntry Create(
        Guid tenantId,
        Guid priceListId,
        Guid productId,
        Guid? variantId,
        Guid? modifierId,
        decimal price,
        decimal basePriceAtWrite,
        DateTime now)
    {
        // Empty, and never null: the unique index is over these columns, and a null in a key
        // would let the same product sit on the list twice.
        var vid = variantId ?? Guid.Empty;
        var mid = modifierId ?? Guid.Empty;
        // A variant or modifier entry still carries its product id, since lookups key on the
        // product.
        if (productId == Guid.Empty || (vid != Guid.Empty && mid != Guid.Empty))
        {
            throw new DomainException(
                "PRICE_LIST_ENTRY_INVALID",
                "A price-list entry prices a product, one of its variants, or one of its modifiers.");
        }

        // The sign rule depends on the kind, so the kind is worked out before the price is
        // checked.
        EnsurePrice(price, isModifier: mid != Guid.Empty);

        return new PriceListEntry
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            PriceListId = priceListId,
            ProductId = productId,
            VariantId = vid,
            ModifierId = mid,
            Price = price,
            BasePriceAtWrite = basePriceAtWrite,
            CreatedAt = now,
        };
    }

    // A rewrite keeps the row and its key; an unchanged price leaves the entry as it was.
    public void Reprice(decimal price, decimal basePriceAtWrite)
    {
        // The new price is validated even when it equals the old one.
        EnsurePrice(price, ModifierId != Guid.Empty);
        if (price == Price)
        {
            return;
        }

        Price = price;
        BasePriceAtWrite = basePriceAtWrite;
    }

    // A modifier's adjustment may be negative; a product or variant price may not.
    private static void EnsurePrice(decimal price, bool isModifier)
    {
        // Rounding to 2 places detects extra precision. 1.005 fails; 1.50 passes.
        if (decimal.Round(price, 2) != price)
        {
            throw new DomainException("PRICE_LIST_ENTRY_INVALID", "A price has at most two decimals.");
        }

        if (price < 0 && !isModifier)
        {
            throw new DomainException("PRICE_LIST_ENTRY_INVALID", "A product or variant price cannot be negative.");
        }
    }
}

/// <summary>
/// A branch's list resolved to one lookup: a price per (product, variant, modifier), nothing
/// implicit about which variant or modifier a price is for.
/// </summary>
public sealed class PriceListLookup
{
    /// <summary>
    /// An empty lookup with no list id. Every price falls back to the catalogue.
    /// </summary>
    public static readonly PriceListLookup None = new(null, []);

    private readonly Dictionary<(Guid Product, Guid Variant, Guid Modifier), decimal> _prices;

    public Guid? PriceListId { get; }

    public PriceListLookup(Guid? priceListId, IEnumerable<(Guid Product, Guid Variant, Guid Modifier, decimal Price)> entries)
    {
        PriceListId = priceListId;
        // ToDictionary throws on a repeated key. The entries are expected to be unique per
        // (product, variant, modifier), which is why empty ids stand in for null.
        _prices = entries.ToDictionary(e => (e.Product, e.Variant, e.Modifier), e => e.Price);
    }

    /// <summary>
    /// The rate a sale is charged. For a variant: the list's variant price, else the catalogue
    /// rate of that variant, else the product's. Without a variant: the list's product price,
    /// else the product's catalogue price.
    /// </summary>
    public decimal UnitPrice(Guid productId, decimal productPrice, Guid? variantId, decimal? variantPrice)
    {
        // With a variant, the list's plain product price is never used. Fallback goes list variant
        // price, then variant catalogue price, then product catalogue price.
        if (variantId is { } vid)
        {
            return _prices.TryGetValue((productId, vid, Guid.Empty), out var variant)
                ? variant
                : variantPrice ?? productPrice;
        }

        return _prices.TryGetValue((productId, Guid.Empty, Guid.Empty), out var product)
            ? product
            : productPrice;
    }

    /// <summary>
    /// A modifier price on the list replaces the catalogue adjustment rather than adding to it.
    /// </summary>
    public decimal ModifierPrice(Guid productId, Guid modifierId, decimal catalogueAdjustment)
        => _prices.TryGetValue((productId, Guid.Empty, modifierId), out var price)
            ? price
            : catalogueAdjustment;
}
