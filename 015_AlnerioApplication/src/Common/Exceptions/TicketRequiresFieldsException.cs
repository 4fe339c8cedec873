namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Thrown when a ticket fails the tenant's required-field policy. ALWAYS a 409 — operator
/// data loss on close is not a lenient, bell-and-proceed case (TenantTicketFieldRequirements).
/// </summary>
public class TicketRequiresFieldsException : Exception
{
    public const string ErrorCode = "TICKET_REQUIRES_FIELDS";

    /// <summary>
    /// The field names are joined into the message exactly as given.
    /// </summary>
    public TicketRequiresFieldsException(IReadOnlyList<string> missingFields)
        : base("Ticket is missing required fields: " + string.Join(", ", missingFields))
    {
        MissingFields = missingFields;
    }

    public IReadOnlyList<string> MissingFields { get; }
}
