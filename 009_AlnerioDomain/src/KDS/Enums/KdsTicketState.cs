namespace Alnerio.Domain.KDS.Enums;

/// <summary>
/// The kitchen-side lifecycle of a KDS ticket.
/// </summary>
public enum KdsTicketState
{
    /// <summary>
    /// Independent of the ticket and order-line states.
    /// </summary>
    New = 0,
    Preparing = 1,
    Ready = 2,
    Served = 3,
    Voided = 4,
}
