/*
 * Deletes one tenant's category after guard checks, then queues removal of the printer routings,
 * print document targets and menu entries tied to that category id. Lookups and checks run as
 * separate queries against the tenant database context. Every removal is only tracked until the
 * single SaveChangesAsync at the end, so the category and its bindings are written in one save
 * call.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Removes a category and its dependent routing/print/menu configuration bindings. Rejects
/// when the category is missing, has subcategories, or has active products (which would lose
/// their parent assignment).
/// </summary>
public class DeleteCategoryCommandHandler : IRequestHandler<DeleteCategoryCommand, Unit>
{
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;
    private ILogger<DeleteCategoryCommandHandler> _logger;

    public DeleteCategoryCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<DeleteCategoryCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteCategoryCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting category {CategoryId} for tenant {TenantId}",
            request.Id, _tenant.TenantId);

        // Matching on the current tenant as well as the id means a category owned by another
        // tenant is reported as not found rather than deleted.
        var category = await _db.Categories
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.TenantId == _tenant.TenantId, ct);

        if (category == null)
            throw new NotFoundException(nameof(Category), request.Id);

        // Only direct children are checked, and a category with any subcategory is refused before
        // anything is marked for removal.
        if (await _db.Categories.AnyAsync(c => c.ParentCategoryId == request.Id &&
                                               c.TenantId == _tenant.TenantId, ct))
            throw new DomainException(
                "CATEGORY_HAS_SUBCATEGORIES",
                "Cannot delete category because it has subcategories.");

        // Only active products block deletion; products with IsActive false are not consulted
        // here.
        if (await _db.Products.AnyAsync(p => p.CategoryId == request.Id &&
                                             p.TenantId == _tenant.TenantId && p.IsActive, ct))
            throw new DomainException(
                "CATEGORY_HAS_PRODUCTS",
                "Cannot delete category because it has active products assigned to it.");

        // Remove only marks the entity in the change tracker, so the dependent queries below still
        // run before anything is deleted.
        _db.Categories.Remove(category);

        var routings = await _db.PrinterRoutings
            .Where(r => r.CategoryId == request.Id && r.TenantId == _tenant.TenantId)
            .ToListAsync(ct);
        _db.PrinterRoutings.RemoveRange(routings);

        var printTargets = await _db.PrintDocumentTargets
            .Where(t => t.CategoryId == request.Id && t.TenantId == _tenant.TenantId)
            .ToListAsync(ct);
        _db.PrintDocumentTargets.RemoveRange(printTargets);

        // Unlike the routing and print target queries, this one matches on category id alone.
        var menuEntries = await _db.MenuEntries
            .Where(e => e.CategoryId == request.Id)
            .ToListAsync(ct);
        _db.MenuEntries.RemoveRange(menuEntries);

        // Persists the category removal and every binding queued above in one call.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Category {CategoryId} deleted", request.Id);

        return Unit.Value;
    }
}
