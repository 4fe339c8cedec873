namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Table names for the per-tenant ticket status catalog (States, Transitions, and
/// Ticket Type Links).
/// </summary>
public static class TicketStatusCatalogTables
{
    public const string States = "ticket_state_definitions";

    public const string Transitions = "ticket_state_transitions";

    public const string TicketTypeLinks = "ticket_state_group_ticket_types";

    /// <summary>
    /// Lists States, then Transitions, then TicketTypeLinks. Any new table constant must also be
    /// added here to be included.
    /// </summary>
    public static readonly string[] All = { States, Transitions, TicketTypeLinks };
}
