/*
 * Updates one existing category for the current tenant and returns its new state. The handler
 * loads the category by id within the tenant and checks that a newly chosen parent exists in the
 * same tenant. It applies the changes through the entity's Update method, stamps ModifiedAt, saves
 * once and maps the result to a CategoryDto. The validator holds the field shape rules for the
 * request.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public record UpdateCategoryCommand(
    Guid CategoryId,
    string NameAr,
    string NameEn,
    Guid? ParentCategoryId,
    int SortOrder) : IRequest<CategoryDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>RBAC gate for category edit mutations.</summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class UpdateCategoryCommandHandler : IRequestHandler<UpdateCategoryCommand, CategoryDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateCategoryCommandHandler> _logger;

    public UpdateCategoryCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateCategoryCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<CategoryDto> Handle(UpdateCategoryCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating category {CategoryId} for tenant {TenantId}",
            request.CategoryId, _tenant.TenantId);

        // Filtering on TenantId as well as Id means a category owned by another tenant is reported
        // as not found, the same as a missing one.
        var category = await _db.Categories
            .FirstOrDefaultAsync(c => c.Id == request.CategoryId && c.TenantId == _tenant.TenantId, ct);

        if (category is null)
            throw new NotFoundException(nameof(Domain.Catalog.Aggregates.Category), request.CategoryId);

        // The parent lookup runs only when a parent is given and differs from the current one. A
        // null parent moves the category to the root with no check, and an unchanged parent skips
        // the extra query.
        if (request.ParentCategoryId is Guid parentId && parentId != category.ParentCategoryId
            && !await _db.Categories.AnyAsync(c => c.Id == parentId && c.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException(nameof(Domain.Catalog.Aggregates.Category), parentId);

        category.Update(request.NameAr, request.NameEn, request.ParentCategoryId, request.SortOrder);
        category.ModifiedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Category {CategoryId} updated", category.Id);

        // The last two values are always null and false here, so callers get no loaded children
        // data from this result.
        return new CategoryDto(category.Id, category.NameAr, category.NameEn,
            category.ParentCategoryId, category.SortOrder, category.IsActive, null, false);
    }
}

public class UpdateCategoryCommandValidator : AbstractValidator<UpdateCategoryCommand>
{
    public UpdateCategoryCommandValidator()
    {
        RuleFor(x => x.CategoryId)
            .NotEmpty().WithMessage("Category ID is required.");

        // NotEmpty also rejects whitespace-only names, so the Arabic name is always required.
        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Arabic category name is required.")
            .MinimumLength(2).WithMessage("Arabic category name must be at least 2 characters.");

        // The English name is optional: null or empty passes. Only a non-empty value must reach
        // two characters, so "A" fails and "AB" passes.
        RuleFor(x => x.NameEn)
            .MinimumLength(2).WithMessage("English category name must be at least 2 characters.")
            .When(x => !string.IsNullOrEmpty(x.NameEn));

        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0).WithMessage("Sort order must be non-negative.");
    }
}
