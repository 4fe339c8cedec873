namespace Alnerio.Domain.Catalog;

using Alnerio.Domain.Catalog.Enums;

/// <summary>
/// The closed set of sale units (ADR-019): UN/ECE Rec 20 codes — stable,
/// standardized, phase-2-ZATCA-ready, and EN/AR localizable client-side.
/// Selling rules: a product's row declares one dimension
/// (<c>Product.SoldBy</c>); the unit's dimension must match it. The snapshot
/// units of a line are fixed at registration: weight → kilogram, length →
/// metre, anything else → items.
/// </summary>
public static class SaleUnits
{
    /// <summary>
    /// These codes are matched ordinally and must fit CodeMaxLength.
    /// </summary>
    public const string Each = "EA";
    public const string Kilogram = "KGM";
    public const string Metre = "MTR";

    public const int CodeMaxLength = 8;

    /// <summary>The decimal ceiling: quantity columns are <c>numeric(12,3)</c>.</summary>
    public const int MaxDecimals = 3;

    public sealed record SaleUnit(
        string Code,
        ProductSoldBy Dimension,
        int MaxDecimals,
        int DefaultDecimals);

    /// <summary>
    /// The catalog. Unit counts whole; stock is item-based (<c>Product.StockQuantity</c>
    /// counts items) so a 1 kg ball of yarn is <c>1</c>, not <c>1.000</c> — kg/m may
    /// weigh or measure in thousandths, an item line never carries a decimal.
    /// </summary>
    public static readonly IReadOnlyList<SaleUnit> All =
    [
        new(Each, ProductSoldBy.Unit, MaxDecimals: 0, DefaultDecimals: 0),
        new(Kilogram, ProductSoldBy.Weight, MaxDecimals: 3, DefaultDecimals: 3),
        new(Metre, ProductSoldBy.Length, MaxDecimals: 3, DefaultDecimals: 2),
    ];

    /// <summary>
    /// Ordinal match, so "kgm" finds nothing and yields null.
    /// </summary>
    public static SaleUnit? Find(string? code) =>
        code is null ? null : All.FirstOrDefault(u => string.Equals(u.Code, code, StringComparison.Ordinal));

    /// <summary>True when the unit's dimension matches the product's row declaration.</summary>
    public static bool BelongsTo(string code, ProductSoldBy soldBy) => Find(code)?.Dimension == soldBy;

    /// <summary>A weight- or length-dimension unit (the weighed/measured family) — true for unknown codes.</summary>
    public static bool IsMeasured(string code) => Find(code) is not { Dimension: ProductSoldBy.Unit };

    /// <summary>
    /// First throws InvalidOperationException if a ProductSoldBy value has no unit in All; each
    /// dimension needs at least one entry.
    /// </summary>
    public static string DefaultFor(ProductSoldBy soldBy) => All.First(u => u.Dimension == soldBy).Code;

    /// <summary>The default decimal places a new line shows for <paramref name="soldBy"/>'s unit.</summary>
    public static int DefaultDecimalsFor(ProductSoldBy soldBy) => All.First(u => u.Dimension == soldBy).DefaultDecimals;

    /// <summary>
    /// How many items a line counts toward the Obsidian glance — one for
    /// weighed/measured lines, the bare quantity for item lines.
    /// One shared rule: the till and the history both call this.
    /// </summary>
    public static decimal ItemsSold(decimal quantity, string unitCode)
        => !IsMeasured(unitCode) ? quantity : decimal.One;

    /// <summary>The enforced decimal ceiling of <paramref name="code"/> — 0 for EA, 3 for KGM/MTR.</summary>
    public static int MaxDecimalsOf(string? code) => Find(code)?.MaxDecimals ?? MaxDecimals;
}
