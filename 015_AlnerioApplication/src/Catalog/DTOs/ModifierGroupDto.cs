/*
 * Immutable record for a modifier group: its selection settings, sort position, and nested
 * ModifierDto entries.
 */
namespace Alnerio.Application.Catalog.DTOs;

public record ModifierGroupDto(
    Guid Id,
    string NameAr,
    string NameEn,
    bool IsRequired,
    bool AllowMultiple,
    int MinSelections,
    int MaxSelections,
    int SortOrder,
    List<ModifierDto> Modifiers);
