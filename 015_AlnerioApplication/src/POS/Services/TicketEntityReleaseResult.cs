using Alnerio.Domain.Entities.Aggregates;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Résultat de la libération d'entité liée à un ticket.
/// V1 : la plupart des tickets n'ont pas d'entité liée (pas de table/siège/véhicule
/// dans le moteur), donc <see cref="None"/> signifie "rien à libérer".
/// </summary>
public sealed record TicketEntityReleaseResult(
    bool StillHeldByAnotherTicket,
    EntityInstance? Released,
    string? ReleasedState,
    string? PreviousState,
    string EntityTypeName)
{
    /// <summary>
    /// Shared "nothing to release": not held elsewhere, no instance, no states, empty type name.
    /// </summary>
    public static readonly TicketEntityReleaseResult None =
        new(false, null, null, null, string.Empty);
}
