/*
 * Builds the current tenant's categories into nested trees and returns one page of the root
 * categories. It loads at most 1000 of the tenant's categories, collects the ids of categories
 * that have active products, and recursively attaches each category's children beneath it. The
 * tree is built and paged in memory, so the paging counts only root categories.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// Query to list categories as a tree structure.
/// </summary>
public record ListCategoriesQuery(
    int Page = 1,
    int PageSize = 50) : IRequest<PagedResult<CategoryDto>>;

/// <summary>
/// Handler for ListCategoriesQuery.
/// Returns root categories with their child categories nested, paged by root.
/// </summary>
public class ListCategoriesQueryHandler : IRequestHandler<ListCategoriesQuery, PagedResult<CategoryDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListCategoriesQueryHandler> _logger;

    public ListCategoriesQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListCategoriesQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<CategoryDto>> Handle(
        ListCategoriesQuery request,
        CancellationToken ct)
    {
        _logger.LogInformation("Listing categories");

        var query = _db.Categories
            .AsNoTracking()
            .Where(c => c.TenantId == _tenant.TenantId);

        // The page size is capped at 500, so a request for 800 gets 500 roots per page.
        var pageSize = Math.Min(request.PageSize, 500);
        var totalCount = await query.CountAsync(ct);

        // Only the first 1000 categories in this order are loaded, and a category whose parent is
        // not among them is not reached by the tree walk.
        var allCategories = await query
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.NameAr)
            .Take(1000)
            .ToListAsync(ct);

        // The ids are de-duplicated in the database and then put in a hash set for constant-time
        // lookups during mapping.
        var categoriesWithProducts = (await _db.Products
            .AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId && p.IsActive && p.CategoryId != null)
            .Select(p => p.CategoryId!.Value)
            .Distinct()
            .ToListAsync(ct))
            .ToHashSet();

        // This holds the id of every loaded category that is the parent of at least one other
        // loaded category.
        var categoriesWithChildren = allCategories
            .Where(c => c.ParentCategoryId.HasValue)
            .Select(c => c.ParentCategoryId!.Value)
            .ToHashSet();

        var treeDtos = allCategories
            .Where(c => !c.ParentCategoryId.HasValue)
            .Select(c => MapWithChildren(c, allCategories, categoriesWithProducts, categoriesWithChildren))
            .ToList();

        // With page 2 and a page size of 50, the first 50 roots are skipped and the next 50 are
        // returned, and the total is the number of roots.
        var paged = treeDtos
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        return new PagedResult<CategoryDto>(paged, treeDtos.Count, request.Page, pageSize);
    }

    /// <summary>
    /// Each call scans the whole list for direct children and recurses into each one, so a
    /// category's subtree is fully built before it is returned. An empty child list becomes null.
    /// </summary>
    private static CategoryDto MapWithChildren(
        Category category,
        List<Category> all,
        HashSet<Guid> categoriesWithProducts,
        HashSet<Guid> categoriesWithChildren)
    {
        var children = all
            .Where(c => c.ParentCategoryId == category.Id)
            .Select(c => MapWithChildren(c, all, categoriesWithProducts, categoriesWithChildren))
            .ToList();

        // A category counts as having products if it directly has an active product, or if it has
        // any child category at all, even one with no products.
        var hasProducts = categoriesWithProducts.Contains(category.Id) ||
                           categoriesWithChildren.Contains(category.Id);

        return new CategoryDto(
            category.Id,
            category.NameAr,
            category.NameEn,
            category.ParentCategoryId,
            category.SortOrder,
            category.IsActive,
            children.Count > 0 ? children : null,
            hasProducts);
    }
}
