/*
 * Immutable record holding a category, which may nest child categories to form a tree.
 */
namespace Alnerio.Application.Catalog.DTOs;

/// <summary>
/// SubCategories stays null unless children are supplied.
/// </summary>
public record CategoryDto(
    Guid Id,
    string NameAr,
    string? NameEn,
    Guid? ParentCategoryId,
    int SortOrder,
    bool IsActive,
    List<CategoryDto>? SubCategories = null,
    bool IsInUse = false);
