/*
 * Defines the request to delete a menu, which asks for the "catalog:delete" permission and is
 * marked auditable, alongside shared helpers for menu handlers. ReadAsync loads a menu without
 * tracking and builds its DTO from the menu's entries and its pricing departments.
 * ReplaceEntriesAsync validates the requested categories and products, then diffs them against the
 * stored entries, staging adds and removes on the context without saving. EnsureNameFreeAsync
 * throws a conflict when another menu already uses the trimmed Arabic name.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>Delete a menu.</summary>
public sealed record DeleteMenuCommand(Guid Id)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:delete";
}

/// <summary>The entries a menu carries, each naming a category to take whole
/// or a product to take once.</summary>
internal static class MenuWriter
{
    public static async Task<MenuDto> ReadAsync(ITenantDbContext db, Guid id, CancellationToken ct)
    {
        var menu = await db.Menus.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct)
            ?? throw new NotFoundException("Menu", id);
        var rows = await db.MenuEntries.AsNoTracking().Where(e => e.MenuId == id)
            .Select(e => new { e.CategoryId, e.ProductId }).ToListAsync(ct);
        var byMenu = await PricingDepartments.ByMenuAsync(db, ct);
        // A menu missing from the department lookup gets an empty list rather than null.
        return new MenuDto(
            menu.Id, menu.NameAr, menu.NameEn,
            rows.Where(e => e.CategoryId != Guid.Empty).Select(e => e.CategoryId).ToList(),
            rows.Where(e => e.ProductId != Guid.Empty).Select(e => e.ProductId).ToList(),
            byMenu.GetValueOrDefault(id) ?? new List<PricingDepartmentRefDto>());
    }

    /// <summary>Settles the entries to exactly the categories and products given —
    /// extra ones go, missing ones come, and those already there stay untouched.</summary>
    public static async Task ReplaceEntriesAsync(
        ITenantDbContext db, Guid tenantId, Domain.Catalog.Pricing.Menu menu,
        IReadOnlyList<Guid> categoryIds, IReadOnlyList<Guid> productIds, CancellationToken ct)
    {
        // Deduplicating first keeps the size cap, the existence counts and the later inserts
        // consistent; for example, [A, A, B] counts as two entries and adds each id once.
        var categories = categoryIds.Distinct().ToList();
        var products = productIds.Distinct().ToList();
        if (categories.Count + products.Count > 5000)
            throw new Domain.Common.DomainException(
                    "MENU_TOO_LARGE", $"A menu holds at most {5000} entries.")
                { Details = new { max = 5000 } };
        // Every named category and product must be this one's — a stray id would
        // quietly vanish from (or onto) the sales screen two tenants apart.
        var knownCategories = await db.Categories.AsNoTracking()
            .CountAsync(c => categories.Contains(c.Id), ct);
        var knownProducts = await db.Products.AsNoTracking()
            .CountAsync(p => products.Contains(p.Id), ct);
        // Because both lists are distinct, a count lower than the list size means at least one
        // requested id was not found.
        if (knownCategories != categories.Count || knownProducts != products.Count)
            throw new Domain.Common.DomainException(
                "MENU_ENTRY_INVALID", "A menu names a category or product that is not there.");

        // These rows are loaded with tracking so that the Remove calls below take effect when the
        // context is saved.
        var existing = await db.MenuEntries.Where(e => e.MenuId == menu.Id).ToListAsync(ct);
        var keptCategories = new HashSet<Guid>(categories);
        var keptProducts = new HashSet<Guid>(products);
        // Removing a matched id from its set marks it as already present, so the sets end up
        // holding only ids to insert; for example, wanted {A, B} and stored {A, C} keeps A,
        // removes C and adds B.
        foreach (var row in existing)
        {
            var kept = row.CategoryId != Guid.Empty
                ? keptCategories.Remove(row.CategoryId)
                : keptProducts.Remove(row.ProductId);
            if (!kept) db.MenuEntries.Remove(row);
        }
        foreach (var id in keptCategories)
            db.MenuEntries.Add(Domain.Catalog.Pricing.MenuEntry.ForCategory(tenantId, menu.Id, id));
        foreach (var id in keptProducts)
            db.MenuEntries.Add(Domain.Catalog.Pricing.MenuEntry.ForProduct(tenantId, menu.Id, id));
    }

    /// <summary>Two menus may not share a name.</summary>
    public static async Task EnsureNameFreeAsync(
        ITenantDbContext db, string nameAr, Guid? self, CancellationToken ct)
    {
        // A null name is compared as an empty string, and passing self excludes the menu being
        // renamed from the check.
        var name = (nameAr ?? string.Empty).Trim();
        var taken = await db.Menus.AsNoTracking()
            .AnyAsync(m => m.NameAr == name && (self == null || m.Id != self), ct);
        if (taken)
            throw new ConflictException("MENU_NAME_TAKEN", "Another menu has this name.")
                { Details = new { nameAr = name } };
    }
}
