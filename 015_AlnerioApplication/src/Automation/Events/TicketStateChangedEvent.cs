/*
 * Rule event for a ticket moving between states, carrying the totals, currency, link flag and
 * location ids a rule may test. The constructor puts tenant, branch and user on properties and
 * everything else into a map keyed by template path. The states are stored as the strings the
 * caller passes. One value, ticket.closeWasHeld, is derived rather than copied.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Enums;
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires on a Ticket state transition.
/// API: {{ticket.id}}, {{ticket.state}}, {{ticket.previousState}}, {{ticket.grandTotal}},
///      {{ticket.totalPaid}}, {{ticket.currency}},
///      {{ticket.hasEntityLinks}}, {{terminal.id}}, {{ticket.departmentId}}, {{ticket.ticketTypeId}},
///      {{ticket.closeWasHeld}}.
/// </summary>
public class TicketStateChangedEvent : IRuleEvent
{
    public string EventType => "TicketStateChanged";
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// closeWasHeld defaults to false, so callers can omit it.
    /// </summary>
    public TicketStateChangedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        string previousState, string newState,
        decimal grandTotal, decimal totalPaid, string currency,
        bool hasEntityLinks, Guid? terminalId,
        Guid? departmentId, Guid ticketTypeId,
        bool closeWasHeld = false)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        // Example: closeWasHeld true with newState "Closed" stores true. The same flag with any
        // other newState, or with "closed" in lower case, stores false, because the test is an
        // exact string match on the enum member name.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.state"] = newState,
            ["ticket.previousState"] = previousState,
            ["ticket.grandTotal"] = grandTotal,
            ["ticket.totalPaid"] = totalPaid,
            ["ticket.currency"] = currency,
            ["ticket.hasEntityLinks"] = hasEntityLinks,
            ["terminal.id"] = terminalId,
            ["ticket.departmentId"] = departmentId,
            ["ticket.ticketTypeId"] = ticketTypeId,
            // True only when a held ticket is being closed.
            ["ticket.closeWasHeld"] = closeWasHeld && newState == nameof(TicketState.Closed),
        };
    }
}
