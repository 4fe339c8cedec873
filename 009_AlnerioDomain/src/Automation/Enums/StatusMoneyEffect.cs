namespace Alnerio.Domain.Automation.Enums;

/// <summary>
/// What a status does to the ticket's money.
/// </summary>
public enum StatusMoneyEffect
{
    /// <summary>Nothing.</summary>
    None = 0,
    /// <summary>Requires the ticket to be paid.</summary>
    RequiresPaid,
    /// <summary>Closes the ticket.</summary>
    ClosesTicket,
    /// <summary>Voids the ticket.</summary>
    VoidsTicket,
}
