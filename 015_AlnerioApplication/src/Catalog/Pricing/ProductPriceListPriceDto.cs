/*
 * Immutable records shape the pricing response: ProductPricingDto pairs price-list entries with
 * menu entries, and both entry types carry department references.
 */
namespace Alnerio.Application.Catalog.Pricing;

public sealed record ProductPriceListPriceDto(
    Guid PriceListId,
    string NameAr,
    string NameEn,
    decimal? Price,
    int OptionPriceCount,
    IReadOnlyList<PricingDepartmentRefDto> Departments);

/// <summary>
/// ViaCategory separates a menu reached through a category from a direct assignment.
/// </summary>
public sealed record ProductMenuDto(
    Guid MenuId,
    string NameAr,
    string NameEn,
    bool ViaCategory,
    IReadOnlyList<PricingDepartmentRefDto> Departments);

public sealed record ProductPricingDto(
    IReadOnlyList<ProductPriceListPriceDto> PriceLists,
    IReadOnlyList<ProductMenuDto> Menus);
