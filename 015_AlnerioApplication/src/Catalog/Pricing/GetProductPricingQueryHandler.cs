/*
 * Builds a product's pricing view. It first confirms the product exists for the current tenant,
 * then loads price lists, the product's price entries, menus, all menu entries and the category
 * parent map. From these it assembles in memory one row per price list and one row per menu that
 * includes the product. Department lists for both come from lookups keyed by price list or menu
 * id.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// Handles <see cref="GetProductPricingQuery"/>. Reads the product's price-list values grouped by price list, plus the
/// menus the product belongs to with per-(menu, category, product) exclusions. Each price list and menu carries its own
/// departments (empty = visible everywhere).
/// </summary>
public sealed class GetProductPricingQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db) : IRequestHandler<GetProductPricingQuery, ProductPricingDto>
{
    public async Task<ProductPricingDto> Handle(GetProductPricingQuery request, CancellationToken ct)
    {
        // Only Id and CategoryId are projected. A missing product, or one with another tenant id,
        // throws NotFoundException before any other query runs.
        var product = await db.Products.AsNoTracking()
            .Where(p => p.Id == request.ProductId && p.TenantId == tenant.TenantId)
            .Select(p => new { p.Id, p.CategoryId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Product), request.ProductId);

        var listDepartments = await PricingDepartments.ByPriceListAsync(db, ct);
        var menuDepartments = await PricingDepartments.ByMenuAsync(db, ct);

        var priceLists = await db.PriceLists.AsNoTracking()
            .OrderBy(l => l.NameAr)
            .Select(l => new { l.Id, l.NameAr, l.NameEn })
            .ToListAsync(ct);

        var entries = await db.PriceListEntries.AsNoTracking()
            .Where(e => e.ProductId == product.Id)
            .Select(e => new { e.PriceListId, e.VariantId, e.ModifierId, e.Price })
            .ToListAsync(ct);

        var priceListPrices = priceLists.Select(l =>
        {
            var row = entries.Where(e => e.PriceListId == l.Id).ToList();
            // An entry with both VariantId and ModifierId equal to Guid.Empty is the base price.
            // For example, entries of base 10, variant 12 and modifier 1 give a base of 10 and an
            // override count of 2. With no such entry the base price is null.
            var basePrice = row.FirstOrDefault(e => e.VariantId == Guid.Empty && e.ModifierId == Guid.Empty);
            // Price lists with no department lookup entry get an empty array rather than null.
            return new ProductPriceListPriceDto(
                l.Id,
                l.NameAr,
                l.NameEn,
                basePrice?.Price,
                row.Count(e => e.VariantId != Guid.Empty || e.ModifierId != Guid.Empty),
                listDepartments.GetValueOrDefault(l.Id, []));
        }).ToList();

        var menus = await db.Menus.AsNoTracking()
            .OrderBy(m => m.NameAr)
            .Select(m => new { m.Id, m.NameAr, m.NameEn })
            .ToListAsync(ct);

        var menuEntries = await db.MenuEntries.AsNoTracking()
            .Select(e => new { e.MenuId, e.CategoryId, e.ProductId })
            .ToListAsync(ct);

        // The full category-to-parent map is passed to MenuMembership together with each menu's
        // category and product ids.
        var categories = await db.Categories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentCategoryId })
            .ToDictionaryAsync(c => c.Id, c => c.ParentCategoryId, ct);

        var productMenus = new List<ProductMenuDto>();

        foreach (var menu in menus)
        {
            // Entries are filtered per menu in memory, so all menu entries are loaded once above
            // instead of querying per menu.
            var entriesForMenu = menuEntries.Where(e => e.MenuId == menu.Id).ToList();

            var membership = new MenuMembership(
                entriesForMenu.Where(e => e.ProductId != Guid.Empty).Select(e => e.ProductId),
                entriesForMenu.Where(e => e.CategoryId != Guid.Empty).Select(e => e.CategoryId),
                categories);

            // Menus that do not include the product are left out of the result entirely.
            if (!membership.Includes(product.Id, product.CategoryId))
            {
                continue;
            }

            // An entry naming this product directly marks it as excluded. The DTO receives the
            // inverse of this flag.
            var productExcluded = entriesForMenu.Any(e => e.ProductId == product.Id);

            productMenus.Add(new ProductMenuDto(
                menu.Id,
                menu.NameAr,
                menu.NameEn,
                !productExcluded,
                menuDepartments.GetValueOrDefault(menu.Id, [])));
        }

        return new ProductPricingDto(priceListPrices, productMenus);
    }
}
