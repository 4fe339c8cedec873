using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Application.POS;

/// <summary>
/// Locked is left out here, so a locked ticket still counts as live but takes no new order round.
/// </summary>
public static class OpenTicketStates
{
    /// <summary>
    /// True when <paramref name="state"/> is one of the states where a new order round can land
    /// against a ticket: <c>NEW</c>, <c>OPEN</c> and <c>PAID</c>.
    /// </summary>
    public static bool Contains(TicketState state) => state is
        TicketState.New or TicketState.Open or TicketState.Paid;
}

/// <summary>The ticket states a ticket is "live" in - shared single source of truth.</summary>
public static class TicketLiveStates
{
    /// <summary>New / Open / Locked / Paid - a ticket in any of these is still live:
    /// not yet closed.</summary>
    public static readonly System.Linq.Expressions.Expression<Func<Ticket, bool>> IsLive = t =>
        t.State == nameof(TicketState.New)
        || t.State == nameof(TicketState.Open)
        || t.State == nameof(TicketState.Locked)
        || t.State == nameof(TicketState.Paid);
}
