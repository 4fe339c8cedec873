/*
 * Creates a category for the current tenant, either at the top level or under an existing parent.
 * When a parent id is given, the handler first confirms that a category with that id exists for
 * the same tenant and throws NotFoundException if it does not. It then builds the category with
 * Category.Create, saves it and returns a CategoryDto with no children. The validator requires an
 * Arabic name of at least two characters. It accepts a missing English name but rejects a
 * one-character one, and it requires a sort order of zero or more.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public record CreateCategoryCommand(
    string NameAr,
    string? NameEn,
    Guid? ParentCategoryId,
    int SortOrder) : IRequest<CategoryDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:create";
}

public class CreateCategoryCommandHandler : IRequestHandler<CreateCategoryCommand, CategoryDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateCategoryCommandHandler> _logger;

    public CreateCategoryCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateCategoryCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<CategoryDto> Handle(CreateCategoryCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating category {NameAr} for tenant {TenantId}",
            request.NameAr, _tenant.TenantId);

        // The pattern binds parentId only when a value is present, so a null parent skips the
        // query. Filtering on TenantId as well means a parent owned by another tenant is reported
        // as not found.
        if (request.ParentCategoryId is Guid parentId
            && !await _db.Categories.AnyAsync(c => c.Id == parentId && c.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException(nameof(Category), parentId);

        var category = Category.Create(
            _tenant.TenantId,
            request.NameAr,
            request.NameEn,
            request.ParentCategoryId,
            request.SortOrder);

        _db.Categories.Add(category);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Category {CategoryId} created", category.Id);

        // The children argument is null for a new category, and the cast gives that null literal a
        // type.
        return new CategoryDto(
            category.Id, category.NameAr, category.NameEn,
            category.ParentCategoryId, category.SortOrder, category.IsActive,
            (List<CategoryDto>?)null, false);
    }
}

public class CreateCategoryCommandValidator : AbstractValidator<CreateCategoryCommand>
{
    public CreateCategoryCommandValidator()
    {
        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Arabic category name is required.")
            .MinimumLength(2).WithMessage("Arabic category name must be at least 2 characters.");

        // The When clause skips this rule for null or an empty string, so "A" fails but an omitted
        // English name passes.
        RuleFor(x => x.NameEn)
            .MinimumLength(2).WithMessage("English category name must be at least 2 characters.")
            .When(x => !string.IsNullOrEmpty(x.NameEn));

        // Zero is allowed, and a value such as -1 is rejected.
        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0).WithMessage("Sort order must be non-negative.");
    }
}
