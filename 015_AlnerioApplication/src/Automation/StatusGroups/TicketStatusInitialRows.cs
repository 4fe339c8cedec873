using Alnerio.Domain.Automation.Entities;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Rows that <see cref="TicketStatusInitializer"/> materialized for a ticket's creation. Returned so a caller whose
/// own save fails can <see cref="TicketStatusInitializer.Detach"/> exactly these rows — the tracker holds other
/// pending work too, which callers must never discard.
/// </summary>
/// <param name="Values">The <see cref="TicketStatusValue"/> rows added. Empty when no state-group config applies.</param>
/// <param name="History">The matching <see cref="TicketStatusHistory"/> rows added, one per value row.</param>
public sealed record TicketStatusInitialRows(
    IReadOnlyList<TicketStatusValue> Values,
    IReadOnlyList<TicketStatusHistory> History)
{
    /// <summary>Nothing added — no state-group config applies to the ticket's type, or there is no initial state.</summary>
    public static readonly TicketStatusInitialRows None = new([], []);
}
