/*
 * Immutable record carrying one modifier's two names, price adjustment, active flag and sort
 * position.
 */
namespace Alnerio.Application.Catalog.DTOs;

public record ModifierDto(
    Guid Id,
    string NameAr,
    string NameEn,
    decimal PriceAdjustment,
    bool IsActive,
    int SortOrder);
