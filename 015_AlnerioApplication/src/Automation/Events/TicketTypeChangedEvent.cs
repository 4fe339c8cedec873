/*
 * Rule event for a ticket switching type, recording both the old and new type ids and codes. The
 * constructor copies the scope ids, taking the user who made the change as UserId. It then builds
 * a keyed map of values for rule conditions and templates.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a ticket's type changes.
/// API: {{ticket.id}}, {{ticket.oldTypeId}}, {{ticket.oldTypeCode}},
///      {{ticket.newTypeId}}, {{ticket.ticketTypeId}}, {{ticket.newTypeCode}}, {{ticket.departmentId}}.
/// </summary>
public class TicketTypeChangedEvent : IRuleEvent
{
    public string EventType => "TicketTypeChanged";
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public TicketTypeChangedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid changedByUserId,
        Guid oldTicketTypeId, string oldTicketTypeCode,
        Guid newTicketTypeId, string newTicketTypeCode,
        Guid? departmentId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = changedByUserId;

        // ticket.ticketTypeId carries the new type, the same value as ticket.newTypeId, so rules
        // testing the shared key see the type the ticket now has. A null departmentId is kept as
        // null.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.oldTypeId"] = oldTicketTypeId,
            ["ticket.oldTypeCode"] = oldTicketTypeCode,
            ["ticket.newTypeId"] = newTicketTypeId,
            ["ticket.ticketTypeId"] = newTicketTypeId,
            ["ticket.newTypeCode"] = newTicketTypeCode,
            ["ticket.departmentId"] = departmentId,
        };
    }
}
