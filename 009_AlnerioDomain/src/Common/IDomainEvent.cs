using Alnerio.Mediation;

namespace Alnerio.Domain.Common;

/// <summary>
/// Implements <see cref="INotification"/> so a domain event can be published
/// through the mediator.
/// </summary>
public interface IDomainEvent : INotification
{
    /// <summary>
    /// When the event happened, with its offset.
    /// </summary>
    DateTimeOffset OccurredAt { get; }
}
