/*
 * Keeps a tenant's product category with Arabic and English names, an optional parent category and
 * a sort order. Create and Update apply the same name rules: a blank Arabic name is refused, both
 * names pass through DisplayNames.CleanOrEmpty, and a blank English name falls back to the Arabic
 * one. Activate and Deactivate each throw when IsActive already has the requested value.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Aggregates;

public class Category : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public Guid? ParentCategoryId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }

    public Category() { }

    public static Category Create(Guid tenantId, string nameAr, string nameEn, Guid? parentCategoryId = null, int sortOrder = 0)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("CATEGORY_NAME_AR_EMPTY", "Arabic category name cannot be empty.");

        var category = new Category { TenantId = tenantId };
        nameAr = DisplayNames.CleanOrEmpty(nameAr);
        nameEn = DisplayNames.CleanOrEmpty(nameEn);
        category.NameAr = nameAr;
        // The blank test runs on the cleaned English value, so an English name that CleanOrEmpty
        // empties also falls back to the Arabic name.
        category.NameEn = string.IsNullOrWhiteSpace(nameEn) ? nameAr : nameEn;
        category.ParentCategoryId = parentCategoryId;
        category.SortOrder = sortOrder;
        category.IsActive = true;
        category.CreatedAt = DateTime.UtcNow;

        return category;
    }

    public void Update(string nameAr, string nameEn, Guid? parentCategoryId, int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("CATEGORY_NAME_AR_EMPTY", "Arabic category name cannot be empty.");

        // The check compares the new parent only against this category's own Id.
        if (parentCategoryId == Id)
            throw new DomainException("CATEGORY_SELF_PARENT", "A category cannot be its own parent.");

        nameAr = DisplayNames.CleanOrEmpty(nameAr);
        nameEn = DisplayNames.CleanOrEmpty(nameEn);
        NameAr = nameAr;
        NameEn = string.IsNullOrWhiteSpace(nameEn) ? nameAr : nameEn;
        ParentCategoryId = parentCategoryId;
        SortOrder = sortOrder;
    }

    public void Deactivate()
    {
        // Throws instead of doing nothing, so a caller learns the category was already inactive.
        if (!IsActive)
            throw new DomainException("CATEGORY_ALREADY_INACTIVE", "Category is already inactive.");
        IsActive = false;
    }

    public void Activate()
    {
        if (IsActive)
            throw new DomainException("CATEGORY_ALREADY_ACTIVE", "Category is already active.");
        IsActive = true;
    }
}
