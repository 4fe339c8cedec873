namespace Alnerio.Application.Entities.DTOs;

/// <summary>
/// <b>FR-61</b> one named value on a type's <c>States</c> domain — display
/// <c>Name</c>, presentational <c>Color</c> / <c>Icon</c> (CSS class + character),
/// and <c>SortOrder</c> for kanban column ordering.
/// </summary>
public record EntityStateDto(Guid Id, string Name, string Color, string Icon, int SortOrder);
