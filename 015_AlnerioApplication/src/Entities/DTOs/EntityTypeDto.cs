namespace Alnerio.Application.Entities.DTOs;

/// <summary>
/// Loaded type definition — feeds the registrar UI's type picker (the picker shows
/// the active type's custom fields + the state dropdown sourced from <see cref="States"/>),
/// the Entity Studio browse / create / edit flows, and the runtime state machine via
/// <see cref="Transitions"/>.
/// </summary>
public record EntityTypeDto(
    Guid Id,
    string NameAr,
    string NameEn,
    string DefaultState,
    bool IsActive,
    List<CustomFieldDto> CustomFields,
    List<EntityStateDto> States,
    List<StateTransitionDto> Transitions,
    int InstanceCount = 0,
    string? BootstrapKey = null);
