/*
 * Rule event for a change in a ticket's status stamp, which is kept apart from its state. The
 * constructor sets the scope ids on properties and writes ticket, location and status values into
 * a keyed map. It turns the previous code and the source into strings rather than storing them
 * raw.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires on a Ticket status-stamp transition.
/// API: {{ticket.id}}, {{ticket.state}}, {{ticket.ticketTypeId}}, {{ticket.typeId}} (alias),
///      {{ticket.departmentId}}, {{terminal.id}},
///      {{status.groupCode}}, {{status.code}}, {{status.previousCode}}, {{status.isTerminal}},
///      {{status.source}}.
/// </summary>
public class TicketStatusChangedEvent : IRuleEvent
{
    public string EventType => "TicketStatusChanged";
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// source is an enum, while ticketState arrives already as text.
    /// </summary>
    public TicketStatusChangedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        string ticketState, Guid ticketTypeId, Guid? departmentId, Guid? terminalId,
        string groupCode, string code, string? previousCode, bool isTerminal,
        TicketStatusSource source)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        // ticket.typeId repeats ticket.ticketTypeId. A null previousCode is stored as an empty
        // string, so a condition comparing status.previousCode with "" matches it. status.source
        // holds the enum value's ToString text.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.state"] = ticketState,
            ["ticket.ticketTypeId"] = ticketTypeId,
            ["ticket.typeId"] = ticketTypeId,
            ["ticket.departmentId"] = departmentId,
            ["terminal.id"] = terminalId,
            ["status.groupCode"] = groupCode,
            ["status.code"] = code,
            ["status.previousCode"] = previousCode ?? string.Empty,
            ["status.isTerminal"] = isTerminal,
            ["status.source"] = source.ToString(),
        };
    }
}
