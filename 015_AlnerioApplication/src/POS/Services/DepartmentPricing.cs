using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Reads and checks a cashier's work. The price comes from where the sale happens, not
/// from what the client sent; a product is on the menu of that department only; a
/// modifier belongs to the product and is still switched on.
/// </summary>
public static class DepartmentPricing
{
    /// <summary>
    /// A department's price book and menu. <paramref name="onlyProductId"/> reads just
    /// that product's rows, so one add or one refresh does not load the whole book; without
    /// it every row is read. A department with no price list yields no rows at all, so it
    /// sells at the common prices.
    /// </summary>
    public static async Task<DepartmentCatalog> LoadAsync(
        ITenantDbContext db, Guid? departmentId, CancellationToken ct,
        Guid? onlyProductId = null)
    {
        var department = departmentId.HasValue
            ? await db.Departments.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == departmentId.Value, ct)
            : null;

        // With no department, or one that no longer exists, there is no price list and no menu.
        // The item sells at the common prices and EnsureOnMenu lets every product through.
        if (department is null)
            return new DepartmentCatalog(null, null, null, PriceListLookup.None, null, null);

        var prices = PriceListLookup.None;

        // A price list id that points to a list that is gone falls back to the common prices
        // instead of reading orphan rows.
        if (department.PriceListId is { } listId
            && await db.PriceLists.AsNoTracking().AnyAsync(l => l.Id == listId, ct))
        {
            var entries = db.PriceListEntries.AsNoTracking().Where(e => e.PriceListId == listId);
            if (onlyProductId is { } productId)
                entries = entries.Where(e => e.ProductId == productId);

            var rows = await entries
                .Select(e => new { e.ProductId, e.VariantId, e.ModifierId, e.Price })
                .ToListAsync(ct);

            prices = new PriceListLookup(
                listId, rows.Select(r => (r.ProductId, r.VariantId, r.ModifierId, r.Price)));
        }

        var menu = department.MenuId is { } menuId
            ? await LoadMenuAsync(db, menuId, ct)
            : null;

        // The menu id is passed on only when the menu itself was found, so the id and the menu
        // picture are both set or both null.
        return new DepartmentCatalog(
            department.Id, department.NameAr, department.NameEn, prices,
            menu is not null ? department.MenuId : null, menu);
    }

    /// <summary>A menu picture, for the rows that are read; none when the menu is gone.</summary>
    public static async Task<MenuMembership?> LoadMenuAsync(
        ITenantDbContext db, Guid menuId, CancellationToken ct)
    {
        // A menu id that points to a removed menu gives null, so that department sells without a
        // menu check.
        if (!await db.Menus.AsNoTracking().AnyAsync(m => m.Id == menuId, ct))
            return null;

        var rows = await db.MenuEntries.AsNoTracking()
            .Where(e => e.MenuId == menuId)
            .Select(e => new { e.CategoryId, e.ProductId })
            .ToListAsync(ct);

        // The parent of every category is read, not only the menu's, so the whole category tree is
        // available to MenuMembership.
        var parents = await db.Categories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentCategoryId })
            .ToDictionaryAsync(c => c.Id, c => c.ParentCategoryId, ct);

        return new MenuMembership(
            rows.Where(e => e.ProductId != Guid.Empty).Select(e => e.ProductId),
            rows.Where(e => e.CategoryId != Guid.Empty).Select(e => e.CategoryId),
            parents);
    }

    /// <summary>The product is on this department's menu when that menu is wired up.</summary>
    public static void EnsureOnMenu(DepartmentCatalog catalog, Product product)
    {
        // A department without a working menu puts no limit on what can be sold.
        if (catalog.Menu is null || catalog.Menu.Includes(product.Id, product.CategoryId))
            return;

        throw new DomainException("PRODUCT_NOT_ON_MENU",
            "This product is not on this department's menu.")
        {
            Details = new { productNameAr = product.NameAr, productNameEn = product.NameEn,
                            departmentNameAr = catalog.DepartmentNameAr,
                            departmentNameEn = catalog.DepartmentNameEn }
        };
    }

    /// <summary>The unit price, through the department's price list when it has one.</summary>
    public static decimal UnitPrice(DepartmentCatalog catalog, Product product, ProductVariantEntity? variant) =>
        catalog.Prices.UnitPrice(product.Id, product.Price, variant?.Id, variant?.Price);

    /// <summary>
    /// Prices one sale line from the ticket's department. It checks the menu, then takes the unit
    /// price and the modifier prices from the same price list, and returns that list's id with
    /// them.
    /// </summary>
    public static async Task<SalePrice> ResolveAsync(
        ITenantDbContext db, Ticket ticket, Product product, ProductVariantEntity? variant,
        IReadOnlyList<Guid> modifierIds, CancellationToken ct)
    {
        // Only this product's price rows are read, because one line needs no more.
        var catalog = await LoadAsync(db, ticket.DepartmentId, ct, product.Id);
        EnsureOnMenu(catalog, product);

        var unitPrice = UnitPrice(catalog, product, variant);
        var modifiers = await ResolveModifiersAsync(db, product, catalog.Prices, modifierIds, ct);

        return new SalePrice(unitPrice, modifiers, catalog.Prices.PriceListId);
    }

    /// <summary>
    /// Each addition must exist, belong to this product, still be switched on, and the
    /// group rules hold — a group is a real restriction: take two meats when only one is
    /// allowed and the choice is refused.
    /// </summary>
    public static async Task<IReadOnlyList<SaleModifier>> ResolveModifiersAsync(
        ITenantDbContext db, Product product, PriceListLookup prices,
        IReadOnlyList<Guid> modifierIds, CancellationToken ct)
    {
        if (modifierIds.Count == 0)
            return Array.Empty<SaleModifier>();

        var duplicate = modifierIds.GroupBy(id => id).Where(g => g.Count() > 1).Select(g => g.Key).FirstOrDefault();
        if (duplicate != Guid.Empty)
            throw Invalid("A modifier was chosen twice.", duplicate);

        // By this point ids are known to be unique, so distinct keeps the chosen order for the
        // result.
        var distinct = modifierIds.Distinct().ToList();
        var rows = await db.ProductModifiers.AsNoTracking()
            .Where(m => distinct.Contains(m.Id))
            .Join(db.ProductModifierGroups.AsNoTracking(), m => m.ModifierGroupId, g => g.Id,
                (m, g) => new { Modifier = m, ProductId = g.ProductId, g.Id, g.NameAr, g.NameEn,
                    g.AllowMultiple, g.MaxSelections })
            .ToListAsync(ct);

        // Every chosen id is checked for membership and being switched on before any group is
        // counted, so the group limits below only ever count this product's own switched-on
        // modifiers.
        foreach (var id in distinct)
        {
            var row = rows.FirstOrDefault(r => r.Modifier.Id == id);
            if (row is null || row.ProductId != product.Id)
                throw Invalid("A modifier does not belong to this product.", id);
            if (!row.Modifier.IsActive)
                throw Invalid("A modifier is switched off.", id, row.Modifier.NameAr, row.Modifier.NameEn);
        }

        // Rows are grouped by modifier group id, so each group's limit counts only the picks that
        // fall in that group.
        foreach (var group in rows.GroupBy(r => r.Id))
        {
            var first = group.First();
            // An example of the limit: AllowMultiple with MaxSelections 3 allows three, with 0 or
            // less it has no limit, and without AllowMultiple it allows one. Three picks in a
            // group that allows two are refused.
            var allowed = first.AllowMultiple
                ? (first.MaxSelections > 0 ? first.MaxSelections : int.MaxValue)
                : 1;

            if (group.Count() > allowed)
            {
                throw new DomainException("MODIFIER_INVALID",
                    $"Modifier group '{first.NameEn}' takes at most {allowed}.")
                {
                    Details = new { groupAr = first.NameAr, groupEn = first.NameEn, allowed }
                };
            }
        }

        // The result keeps the order the cashier chose. First cannot fail here, because the loop
        // above already refused any id with no row.
        return distinct
            .Select(id => rows.First(r => r.Modifier.Id == id).Modifier)
            .Select(m => new SaleModifier(m.Id, m.NameAr, m.NameEn,
                prices.ModifierPrice(product.Id, m.Id, m.PriceAdjustment)))
            .ToList();
    }

    private static DomainException Invalid(string message, Guid modifierId,
        string? nameAr = null, string? nameEn = null) =>
        new("MODIFIER_INVALID", message) { Details = new { modifierId, nameAr, nameEn } };
}
