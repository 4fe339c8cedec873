/*
 * Builds menu summaries in two steps: the department links for every menu are loaded first, then
 * one menu query ordered by Arabic name counts entries in the database, and the two results are
 * joined in memory by menu id.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>Lists menus with category and product counts.</summary>
public sealed class ListMenusQueryHandler(ITenantDbContext db)
    : IRequestHandler<ListMenusQuery, List<MenuSummaryDto>>
{
    public async Task<List<MenuSummaryDto>> Handle(ListMenusQuery request, CancellationToken ct)
    {
        Dictionary<Guid, List<PricingDepartmentRefDto>> departments = await PricingDepartments.ByMenuAsync(db, ct);

        return (await db.Menus.AsNoTracking()
                .OrderBy(m => m.NameAr)
                .Select(m => new
                {
                    m.Id,
                    m.NameAr,
                    m.NameEn,
                    Categories = db.MenuEntries.Count(e => e.MenuId == m.Id && e.CategoryId != Guid.Empty),
                    Products = db.MenuEntries.Count(e => e.MenuId == m.Id && e.ProductId != Guid.Empty),
                })
                .ToListAsync(ct))
            .Select(m => new MenuSummaryDto(m.Id, m.NameAr, m.NameEn, m.Categories, m.Products,
                departments.GetValueOrDefault(m.Id) ?? []))
            .ToList();
    }
}
