namespace Alnerio.Application.Entities.DTOs;

/// <summary>
/// One allowed transition for an entity type — <c>FromState</c> → <c>ToState</c>
/// over the type's <c>States</c> domain (FR-62).
/// </summary>
public record StateTransitionDto(Guid Id, string FromState, string ToState);
