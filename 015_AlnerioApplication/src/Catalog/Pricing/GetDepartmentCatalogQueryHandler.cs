/*
 * Loads one department read-only and throws NotFoundException when it is missing. It then resolves
 * the department's price list and menu, each only if the referenced row still exists. Price
 * entries become price DTOs, and menu entries are split into product and category id lists. All of
 * this is returned as one DepartmentCatalogDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// Resolves the department-level catalog visibility and pricing rules.
///
/// Prices come from the department's own PriceList, when it exists.
/// When the department's Menu exists, its product and category ids
/// are returned alongside the prices.
/// </summary>
public sealed class GetDepartmentCatalogQueryHandler
    : IRequestHandler<GetDepartmentCatalogQuery, DepartmentCatalogDto>
{
    private readonly ITenantDbContext _db;

    public GetDepartmentCatalogQueryHandler(ITenantDbContext db)
    {
        _db = db;
    }

    public async Task<DepartmentCatalogDto> Handle(
        GetDepartmentCatalogQuery request,
        CancellationToken ct)
    {
        var department = await _db.Departments
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == request.DepartmentId, ct)
            ?? throw new NotFoundException(nameof(Department), request.DepartmentId);

        // The id is kept only when PriceListId is set and a PriceList with that id exists. A
        // dangling reference gives null, so no entries are queried and the returned list id is
        // null.
        var listId = department.PriceListId.HasValue
            && await _db.PriceLists
                .AsNoTracking()
                .AnyAsync(x => x.Id == department.PriceListId.Value, ct)
            ? department.PriceListId.Value
            : (Guid?)null;

        var priceListEntries = listId is null
            ? new List<DepartmentPriceDto>()
            : await _db.PriceListEntries
                .AsNoTracking()
                .Where(e => e.PriceListId == listId)
                .Select(e => new DepartmentPriceDto(
                    e.ProductId,
                    e.VariantId == Guid.Empty ? (Guid?)null : e.VariantId,
                    e.ModifierId == Guid.Empty ? (Guid?)null : e.ModifierId,
                    e.Price))
                .ToListAsync(ct);

        DepartmentMenuDto? menuDto = null;
        // The same existence check as for the price list, so a MenuId pointing at no Menu row
        // leaves menuDto null.
        if (department.MenuId is { } menuId
            && await _db.Menus.AsNoTracking().AnyAsync(m => m.Id == menuId, ct))
        {
            var entries = await _db.MenuEntries
                .AsNoTracking()
                .Where(e => e.MenuId == menuId)
                .Select(e => new { e.CategoryId, e.ProductId })
                .ToListAsync(ct);

            // Each entry is checked independently: one with both ids set lands in both lists, and
            // duplicates are not removed.
            var productIds = entries
                .Where(e => e.ProductId != Guid.Empty)
                .Select(e => e.ProductId)
                .ToList();

            var categoryIds = entries
                .Where(e => e.CategoryId != Guid.Empty)
                .Select(e => e.CategoryId)
                .ToList();

            menuDto = new DepartmentMenuDto(productIds, categoryIds);
        }

        // MenuId is reported only when the menu was found, so a dangling MenuId is returned as
        // null.
        return new DepartmentCatalogDto(
            department.Id,
            listId,
            menuDto is null ? null : department.MenuId,
            priceListEntries,
            menuDto);
    }
}
