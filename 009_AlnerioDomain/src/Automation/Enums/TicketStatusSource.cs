namespace Alnerio.Domain.Automation.Enums;

/// <summary>
/// What set a ticket's status: a person, a rule, the kitchen, the
/// creation of the ticket itself, or the system.
/// </summary>
public enum TicketStatusSource
{
    /// <summary>
    /// Stored as integers, so the explicit values must never be renumbered.
    /// </summary>
    User = 0,
    Rule = 1,
    Kitchen = 2,
    Initial = 3,
    System = 4,
}
