namespace Alnerio.Application.Updates;

/// <summary>
/// The (possibly empty) actor attribution of an
/// <see cref="UpdateAttemptStepDto"/>: <see cref="Type"/> + <see cref="Id"/> +
/// <see cref="Name"/>.
/// </summary>
public sealed record UpdateActorDto(string Type, string Id, string Name);
