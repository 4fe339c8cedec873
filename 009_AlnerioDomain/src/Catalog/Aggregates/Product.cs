using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Aggregates;

/// <summary>
/// One recipe line: the inventory item drawn, the quantity and its unit of measurement.
/// </summary>
public sealed record RecipeLineData(Guid InventoryItemId, decimal Quantity, string UnitOfMeasurement)
{
}

/// <summary>
/// A sellable product scoped to one tenant. A timed product (TimedBlockMinutes above zero) excludes
/// scale codes, variants, recipes, direct stock links and any way of selling but by the piece; each
/// setter enforces its side of these rules.
/// </summary>
public class Product : AggregateRoot, ITenantScoped, IAuditable
{
    /// <summary>
    /// Upper bounds for SetTimed: a block of at most four hours and a minimum of at most one day.
    /// </summary>
    public const int MaxTimedBlockMinutes = 240;
    public const int MaxTimedMinimumMinutes = 1440;

    public Guid TenantId { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public ProductType ProductType { get; set; }
    public decimal Price { get; set; }
    public string Currency { get; set; } = "EGP";
    public Guid? CategoryId { get; set; }
    public string? Barcode { get; set; }
    public string? EtaItemCode { get; set; }
    public bool IsActive { get; set; }
    public bool IsReturnable { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    /// <summary>
    /// Concurrency token; writes made from a stale copy are expected to be rejected by the
    /// persistence layer.
    /// </summary>
    public uint RowVersion { get; set; }

    /// <summary>Stamps the given time as the last modification time.</summary>
    public void Touch(DateTime now) => ModifiedAt = now;

    /// <summary>
    /// The stock item this product draws directly. A product has either this link or
    /// <see cref="RecipeLines"/>, never both (<see cref="LinkInventoryItem"/> and
    /// <see cref="DefineRecipe"/> reject the conflict).
    /// </summary>
    public Guid? InventoryItemId { get; private set; }

    /// <summary>The product's tile colour — a key accepted by <see cref="ProductTileColor"/>,
    /// or null for none.</summary>
    public string? TileColor { get; private set; }

    /// <summary>How the product is sold at the till.</summary>
    public ProductSoldBy SoldBy { get; private set; }

    /// <summary>The unit the product is sold in — a code from <see cref="SaleUnits"/> that
    /// belongs to <see cref="SoldBy"/>.</summary>
    public string UnitCode { get; private set; } = "EA";

    /// <summary>How many decimals the quantity typed at the till may have — none for a product
    /// sold by the piece.</summary>
    public int QuantityDecimals { get; private set; }

    /// <summary>The code a scale prints on a weighed-item barcode, stored as canonical
    /// digits.</summary>
    public string? ScaleCode { get; private set; }

    /// <summary>How many stock units one unit sold draws; always greater than zero.</summary>
    public decimal InventoryUnitFactor { get; private set; } = 1m;

    /// <summary>A timed product's billing block in minutes. Zero (from <see cref="ClearTimed"/>)
    /// makes the product a plain one again. Set with <see cref="SetTimed"/>.</summary>
    public int TimedBlockMinutes { get; private set; }

    /// <summary>The minimum chargeable session in minutes.</summary>
    public int TimedMinimumMinutes { get; private set; }

    /// <summary>The grace minutes, shorter than the billing block.</summary>
    public int TimedGraceMinutes { get; private set; }

    /// <summary>A product is timed exactly when its billing block is set.</summary>
    public bool IsTimed => TimedBlockMinutes > 0;

    /// <summary>
    /// The station entity type the product puts on a station when it is sold. Only a timed
    /// product carries one; null leaves the product a plain product.
    /// </summary>
    public Guid? StationEntityTypeId { get; private set; }

    // --- child collections ---
    private readonly List<ProductVariant> _variants = [];
    public IReadOnlyList<ProductVariant> Variants => _variants.AsReadOnly();

    private readonly List<ModifierGroup> _modifierGroups = [];
    public IReadOnlyList<ModifierGroup> ModifierGroups => _modifierGroups.AsReadOnly();

    private readonly List<RecipeLine> _recipeLines = [];
    public IReadOnlyList<RecipeLine> RecipeLines => _recipeLines.AsReadOnly();

    public Product() { }

    public static Product Create(
        Guid tenantId,
        string nameAr,
        string nameEn,
        ProductType productType,
        decimal price,
        string currency = "EGP",
        Guid? categoryId = null,
        string? barcode = null,
        string? etaItemCode = null)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("PRODUCT_NAME_AR_EMPTY", "Arabic product name cannot be empty.");

        // Zero is allowed for a plain product; only a timed product needs a price above zero,
        // checked in SetTimed and UpdatePrice.
        if (price < 0)
            throw new DomainException("PRODUCT_PRICE_NEGATIVE", "Product price cannot be negative.");

        var product = new Product { TenantId = tenantId };
        nameAr = DisplayNames.CleanOrEmpty(nameAr);
        product.NameAr = nameAr;
        // Unlike Category, the English name is cleaned only when given; otherwise the
        // already-cleaned Arabic name is used.
        product.NameEn = EnglishOrArabic(nameAr, nameEn);
        product.ProductType = productType;
        product.Price = price;
        product.Currency = currency;
        product.CategoryId = categoryId;
        product.Barcode = barcode;
        product.EtaItemCode = etaItemCode;
        product.IsActive = true;
        product.CreatedAt = DateTime.UtcNow;

        return product;
    }

    public void Update(string nameAr, string nameEn, Guid? categoryId, string? barcode, string? etaItemCode)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("PRODUCT_NAME_AR_EMPTY", "Arabic product name cannot be empty.");

        nameAr = DisplayNames.CleanOrEmpty(nameAr);
        NameAr = nameAr;
        NameEn = EnglishOrArabic(nameAr, nameEn);
        CategoryId = categoryId;
        Barcode = barcode;
        EtaItemCode = etaItemCode;
    }

    /// <summary>The cleaned English name, or the Arabic name when no English one is given.</summary>
    private static string EnglishOrArabic(string nameAr, string? nameEn)
    {
        if (!string.IsNullOrWhiteSpace(nameEn)) return DisplayNames.CleanOrEmpty(nameEn);
        return nameAr;
    }

    public void UpdatePrice(decimal newPrice, string currency = "EGP")
    {
        if (newPrice < 0)
            throw new DomainException("PRODUCT_PRICE_NEGATIVE", "Product price cannot be negative.");
        // A timed product's hourly rate must stay above zero.
        if (IsTimed && newPrice == 0)
            throw TimedInvalid("price", "A timed product needs an hourly rate above zero.");

        Price = newPrice;
        Currency = currency;
    }

    /// <summary>Set the product's tile colour: a key accepted by <see cref="ProductTileColor"/>,
    /// or null or blank to clear it. Any other value is refused.</summary>
    public void SetTileColor(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            TileColor = null;
            return;
        }
        if (!ProductTileColor.IsValid(key))
            throw new DomainException(
                "PRODUCT_TILE_COLOR_INVALID",
                $"'{key}' is not a product tile colour. Allowed: {string.Join(", ", ProductTileColor.All)}.");
        TileColor = key;
    }

    /// <summary>Set how the product is sold at the till, the unit it is sold in and the
    /// quantity decimals. The unit must belong to the chosen way of selling.</summary>
    public void SetSoldBy(ProductSoldBy soldBy, string? unitCode = null, int? quantityDecimals = null)
    {
        // Rejects values cast from integers that are outside the enum, for example
        // (ProductSoldBy)99.
        if (!Enum.IsDefined(soldBy))
            throw new DomainException(
                "SALE_UNIT_MISMATCH", $"'{soldBy}' is not a way to sell a product.");
        // A blank unit takes the default unit for this way of selling; a given unit is only
        // trimmed, so the SaleUnits check decides whether its case matters.
        var code = string.IsNullOrWhiteSpace(unitCode)
            ? SaleUnits.DefaultFor(soldBy)
            : unitCode.Trim();
        if (!SaleUnits.BelongsTo(code, soldBy))
            throw new DomainException(
                "SALE_UNIT_MISMATCH",
                $"Unit '{code}' is not a unit for selling by {soldBy}.")
            {
                Details = new { unit = code, soldBy = soldBy.ToString() }
            };
        // A timed product is sold by the piece — its quantity is the billed blocks.
        if (IsTimed && soldBy != ProductSoldBy.Unit)
            throw TimedInvalid("soldBy", "A timed product is sold by the piece (its quantity is billed blocks).");

        // When no decimals are passed, the defaults for this way of selling are used, but they
        // must still fall inside the range below.
        var decimals = quantityDecimals
            ?? SaleUnits.DefaultDecimalsFor(soldBy);
        // A product sold by the piece has no decimals; any other way of selling keeps at least one.
        var maxDecimals = soldBy == ProductSoldBy.Unit
            ? 0
            : SaleUnits.MaxDecimalsOf(code);
        // Example: selling by the piece allows exactly 0 decimals; a weighed unit whose maximum is
        // 3 allows 1 to 3, and 0 is refused.
        var minDecimals = soldBy != ProductSoldBy.Unit ? 1 : 0;
        if (decimals < minDecimals || decimals > maxDecimals)
            throw new DomainException(
                "QUANTITY_DECIMALS_INVALID",
                $"Quantity decimals must be between {minDecimals} and {maxDecimals} for selling by {soldBy}.")
            {
                Details = new { min = minDecimals, max = maxDecimals }
            };
        // All three fields are assigned only after every check passes, so a refused call leaves
        // the product as it was.
        SoldBy = soldBy;
        UnitCode = code;
        QuantityDecimals = decimals;
    }

    /// <summary>Set the code the scale prints on the barcode — digits only, up to sixteen.
    /// Null or blank clears it.</summary>
    public void SetScaleCode(string? code)
    {
        // Clearing is allowed even on a timed product, because the timed check comes after this
        // return.
        if (string.IsNullOrWhiteSpace(code)) { ScaleCode = null; return; }
        // A timed product is sold by the piece and has no scale code.
        if (IsTimed)
            throw TimedInvalid("scaleCode", "A timed product has no scale code.");
        // Digits of other scripts are folded to ASCII before the check.
        var normalized = ScaleBarcode.FoldDigits(code.Trim());
        // The length is checked after folding, so digits from other scripts count one character
        // each.
        if (normalized.Length > 16 || !normalized.All(char.IsAsciiDigit))
            throw new DomainException(
                "SCALE_CODE_INVALID", "A scale code is digits only, at most 16.")
            {
                Details = new { max = 16 }
            };
        // Stored in canonical form, so two spellings of one code cannot both be stored.
        ScaleCode = ScaleBarcode.NormalizeCode(normalized);
    }

    /// <summary>Make this product timed with the given billing block, minimum and grace in
    /// minutes. The product must be sold by the piece at a price above zero, have no
    /// variants, no scale code and no direct inventory link.</summary>
    public void SetTimed(int blockMinutes, int minimumMinutes, int graceMinutes)
    {
        // Example: block 15, minimum 60, grace 5 is accepted; grace 15 with block 15 is refused
        // because grace must be shorter than the block.
        if (blockMinutes < 1 || blockMinutes > MaxTimedBlockMinutes)
            throw TimedInvalid("block", $"The billing block must be 1–{MaxTimedBlockMinutes} minutes.");
        if (minimumMinutes < 0 || minimumMinutes > MaxTimedMinimumMinutes)
            throw TimedInvalid("minimum", $"The minimum must be 0–{MaxTimedMinimumMinutes} minutes.");
        if (graceMinutes < 0 || graceMinutes >= blockMinutes)
            throw TimedInvalid("grace", "The grace must be at least 0 and shorter than the block.");
        if (SoldBy != ProductSoldBy.Unit)
            throw TimedInvalid("soldBy", "A timed product is sold by the piece (its quantity is billed blocks).");
        if (Price <= 0)
            throw TimedInvalid("price", "A timed product needs an hourly rate above zero.");
        // A product counts as having variants by its ProductType, even when no variant has been
        // added yet.
        if (ProductType == ProductType.Variant)
            throw TimedInvalid("variant", "A product with variants cannot be timed — make one timed product per rate.");
        if (ScaleCode != null)
            throw TimedInvalid("scaleCode", "A timed product has no scale code.");
        if (InventoryItemId != null)
            throw TimedInvalid("inventoryLink", "A timed product draws no stock — unlink the item first.");
        if (_recipeLines.Count > 0)
            throw TimedInvalid("recipe", "A timed product draws no stock — it has no recipe.");

        // Calling SetTimed again on a timed product replaces all three values; the station type is
        // kept.
        TimedBlockMinutes = blockMinutes;
        TimedMinimumMinutes = minimumMinutes;
        TimedGraceMinutes = graceMinutes;
    }

    /// <summary>Turn this product back into a plain one.</summary>
    public void ClearTimed()
    {
        // Zeroing the block alone would already make IsTimed false; the minimum and grace are
        // reset too so no stale values remain.
        TimedBlockMinutes = 0;
        TimedMinimumMinutes = 0;
        TimedGraceMinutes = 0;
        // A product that is not timed carries no station type.
        StationEntityTypeId = null;
    }

    /// <summary>Set the station entity type the product puts on a station when sold —
    /// null or <see cref="Guid.Empty"/> makes it none. Only a timed product runs on a station.</summary>
    public void SetStationEntityType(Guid? entityTypeId)
    {
        // Guid.Empty means none, so it may be passed to a plain product without error.
        if (entityTypeId is { } id && id != Guid.Empty && !IsTimed)
            throw TimedInvalid("stationType", "Only a timed product runs on a station.");
        StationEntityTypeId = entityTypeId is { } value && value != Guid.Empty
            ? value
            : null;
    }

    private static DomainException TimedInvalid(string reason, string message) =>
        new("TIMED_PRODUCT_INVALID", message) { Details = new { reason } };

    public void SetInventoryUnitFactor(decimal factor)
    {
        // Zero and negative factors are refused, which keeps the invariant that every unit sold
        // draws some stock.
        if (factor <= 0)
            throw new DomainException("INVENTORY_UNIT_FACTOR_INVALID",
                "Stock drawn per unit sold must be greater than zero.");
        InventoryUnitFactor = factor;
    }

    public void Activate()
    {
        if (IsActive)
            throw new DomainException("PRODUCT_ALREADY_ACTIVE", "Product is already active.");
        IsActive = true;
    }

    /// <summary>
    /// The reason argument is accepted but not stored anywhere in the product.
    /// </summary>
    public void Deactivate(string reason)
    {
        if (!IsActive)
            throw new DomainException("PRODUCT_ALREADY_INACTIVE", "Product is already inactive.");
        IsActive = false;
    }

    public ProductVariant AddVariant(string nameAr, string nameEn, decimal price, string? barcode, int sortOrder)
    {
        // Only products created with the Variant type may take variants, and such a product can
        // never become timed.
        if (ProductType != ProductType.Variant)
            throw new DomainException("NOT_VARIANT_PRODUCT",
                "Only variant products can have variants.");
        var variant = new ProductVariant(Guid.NewGuid(), nameAr, nameEn, price, barcode, sortOrder);
        _variants.Add(variant);
        return variant;
    }

    public ModifierGroup AddModifierGroup(
        string nameAr, string nameEn,
        bool isRequired, bool allowMultiple,
        int minSelections, int maxSelections, int sortOrder)
    {
        var group = new ModifierGroup(
            Guid.NewGuid(), nameAr, nameEn,
            isRequired, allowMultiple,
            minSelections, maxSelections, sortOrder);
        _modifierGroups.Add(group);
        return group;
    }

    /// <summary>
    /// Replaces the whole recipe. An empty list clears it, and a timed product may still be given
    /// an empty list.
    /// </summary>
    public void DefineRecipe(List<RecipeLineData> lines)
    {
        if (IsTimed && lines.Count > 0)
            throw TimedInvalid("recipe", "A timed product draws no stock — it has no recipe.");

        // Checked before clearing, so a refused call keeps the old recipe lines.
        if (InventoryItemId != null)
            throw new DomainException(
                "RECIPE_AND_DIRECT_CONFLICT",
                "Cannot use recipe when product has a direct inventory link. Unlink first.");

        _recipeLines.Clear();
        foreach (var line in lines)
        {
            _recipeLines.Add(new RecipeLine(
                Guid.NewGuid(), line.InventoryItemId, line.Quantity, line.UnitOfMeasurement));
        }
    }

    public void LinkInventoryItem(Guid inventoryItemId)
    {
        if (inventoryItemId == Guid.Empty)
            throw new DomainException("INVALID_INVENTORY_ITEM", "Inventory item ID cannot be empty.");
        if (IsTimed)
            throw TimedInvalid("inventoryLink", "A timed product draws no stock — unlink the item first.");
        // The direct link and the recipe exclude each other; whichever is set first must be
        // removed before the other can be used.
        if (_recipeLines.Count > 0)
            throw new DomainException(
                "RECIPE_AND_DIRECT_CONFLICT",
                "Cannot use both recipe and direct inventory link. Clear recipe first.");
        InventoryItemId = inventoryItemId;
    }

    /// <summary>
    /// Unlinking when no item is linked does nothing and does not throw.
    /// </summary>
    public void UnlinkInventoryItem()
    {
        InventoryItemId = null;
    }
}
