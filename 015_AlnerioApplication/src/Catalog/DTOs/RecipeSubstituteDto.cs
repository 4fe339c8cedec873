namespace Alnerio.Application.Catalog.DTOs;

/// <summary>Public DTO bridge for recipe substitute options.</summary>
public record RecipeSubstituteDto(
    Guid OptionId,
    Guid SubstituteInventoryItemId,
    string SubstituteNameAr,
    string SubstituteNameEn,
    decimal PriceAdjustment,
    int SortOrder,
    bool IsInStock);
