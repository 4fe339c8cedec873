namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Thrown when a ticket fails the per-status entity-type requirements. Lenient policy:
/// the handler emits a bell; strict-policy tenants make the request 409.
/// </summary>
public class TicketRequiresEntitiesException : Exception
{
    public const string ErrorCode = "TICKET_REQUIRES_ENTITIES";

    /// <summary>
    /// Only the English names go into the message. The Arabic names travel in MissingEntityTypes.
    /// </summary>
    public TicketRequiresEntitiesException(IReadOnlyList<MissingEntityType> missingEntityTypes)
        : base("Ticket must be linked to: " + string.Join(", ", missingEntityTypes.Select(t => t.NameEn)))
    {
        MissingEntityTypes = missingEntityTypes;
    }

    public IReadOnlyList<MissingEntityType> MissingEntityTypes { get; }

    /// <summary>True when the effective policy is Strict (and the handler did not bell-and-proceed).</summary>
    public bool Strict { get; init; }

    public sealed record MissingEntityType(Guid Id, string NameAr, string NameEn);
}
