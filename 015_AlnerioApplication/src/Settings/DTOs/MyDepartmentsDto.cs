namespace Alnerio.Application.Settings.DTOs;

/// <summary>
/// Slim DTO the shell sidebar pill + overlay consume.
/// Carries only what the picker actually displays + the agent's active
/// selection so the FE doesn't need a second round-trip.
/// </summary>
public record MyDepartmentsDto(
    IReadOnlyList<MyDepartmentDto> Departments,
    Guid? ActiveDepartmentId,
    bool IsRestricted);
