namespace Alnerio.Application.Entities.DTOs;

/// <summary>
/// Data transfer object for a custom field definition on an entity type.
/// </summary>
public record CustomFieldDto(
    Guid Id,
    string NameAr,
    string? NameEn,
    string FieldType,
    bool IsRequired,
    string? DefaultValue,
    List<string> DropdownOptions,
    int SortOrder
);
