/*
 * Rule event for removing a ticket's link to an entity, built the same way as the link event.
 * Scope ids go to properties, while ticket and entity details go into a map keyed by template
 * path. Only EventType tells the two apart.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a Ticket is unlinked from an entity — the parallel of
/// TicketEntityLinkedEvent.
/// API: {{ticket.id}}, {{entity.id}}, {{entity.typeName}}, {{entity.name}}, {{ticket.departmentId}}, {{ticket.ticketTypeId}}.
/// </summary>
public class TicketEntityUnlinkedEvent : IRuleEvent
{
    public string EventType => "TicketEntityUnlinked";
    /// <summary>
    /// Set once, when the object is created.
    /// </summary>
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// No argument is checked, so entity names and type names are stored as given, null included.
    /// </summary>
    public TicketEntityUnlinkedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        Guid entityId, string entityTypeName, string entityName, Guid? departmentId, Guid ticketTypeId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["entity.id"] = entityId,
            ["entity.typeName"] = entityTypeName,
            ["entity.name"] = entityName,
            ["ticket.departmentId"] = departmentId,
            ["ticket.ticketTypeId"] = ticketTypeId
        };
    }
}
