namespace Alnerio.Domain.POS.Enums;

/// <summary>
/// The lifecycle of a ticket.
/// </summary>
public enum TicketState
{
    /// <summary>
    /// Names must match WellKnownStates.Ticket, which stores them as text.
    /// </summary>
    New = 0,
    Open = 1,
    Locked = 2,
    Paid = 3,
    Closed = 4,
    Voided = 5,
}
