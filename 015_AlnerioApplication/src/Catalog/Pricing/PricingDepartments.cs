/*
 * Maps each price list, and separately each menu, to its departments, each with a single untracked
 * query and then in-memory grouping. Both methods filter on a non-null link, project the DTO
 * fields plus SortOrder, group by the link, and sort each group. Price lists or menus without
 * departments get no key rather than an empty list.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// Batch department lookup for lists (one query each): price list → departments, menu → departments,
/// ordered by <see cref="Department.SortOrder"/>.
/// </summary>
internal static class PricingDepartments
{
    /// <summary>priceListId → the price list's department rows (sorted).</summary>
    public static async Task<Dictionary<Guid, List<PricingDepartmentRefDto>>> ByPriceListAsync(
        ITenantDbContext db, CancellationToken ct)
    {
        // Only the DTO fields and the sort key are read, so no full entities are loaded.
        var rows = await db.Departments.AsNoTracking()
            .Where(d => d.PriceListId != null)
            .Select(d => new { d.PriceListId, d.Id, d.NameAr, d.NameEn, d.IsActive, d.SortOrder })
            .ToListAsync(ct);
        // The null filter above guarantees Value exists here. Sorting happens per group, so
        // departments with SortOrder 3 and 1 come out as 1, 3.
        return rows.GroupBy(d => d.PriceListId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(d => d.SortOrder)
                      .Select(d => new PricingDepartmentRefDto(d.Id, d.NameAr, d.NameEn, d.IsActive))
                      .ToList());
    }

    /// <summary>menuId → the menu's department rows (sorted).</summary>
    public static async Task<Dictionary<Guid, List<PricingDepartmentRefDto>>> ByMenuAsync(
        ITenantDbContext db, CancellationToken ct)
    {
        var rows = await db.Departments.AsNoTracking()
            .Where(d => d.MenuId != null)
            .Select(d => new { d.MenuId, d.Id, d.NameAr, d.NameEn, d.IsActive, d.SortOrder })
            .ToListAsync(ct);
        // A department linked to both a menu and a price list appears in both dictionaries.
        return rows.GroupBy(d => d.MenuId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(d => d.SortOrder)
                      .Select(d => new PricingDepartmentRefDto(d.Id, d.NameAr, d.NameEn, d.IsActive))
                      .ToList());
    }
}
