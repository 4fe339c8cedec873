namespace Alnerio.Domain.POS.Enums;

/// <summary>
/// The lifecycle of a single OrderLine. Separate from TicketState and from
/// KdsTicketState: all three are independent state machines.
/// </summary>
public enum OrderLineState
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    New = 0,
    Submitted = 1,
    Ready = 2,
    Served = 3,
    Cancelled = 4,
    Gifted = 5,
    Voided = 6,
}
