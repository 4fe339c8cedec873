namespace Alnerio.Application.Entities.DTOs;

/// <summary>
/// Represents an entity instance (a specific occurrence of an entity type).
/// </summary>
public record EntityInstanceDto(
    Guid Id,
    Guid EntityTypeId,
    string Name,
    string CurrentState,
    bool IsActive,
    Dictionary<string, string> FieldValues
);
