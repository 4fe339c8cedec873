/*
 * Rule event for a ticket gaining a link to an entity. The constructor copies the scope ids onto
 * properties and puts ticket, entity and classification values into a read-only map keyed by
 * template path. Its keys match the unlink event exactly, so one rule's conditions can read
 * either.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Mediation;


namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a Ticket is linked to an entity.
/// API: {{ticket.id}}, {{entity.id}}, {{entity.typeName}}, {{entity.name}}, {{ticket.departmentId}}, {{ticket.ticketTypeId}}.
/// </summary>
public class TicketEntityLinkedEvent : IRuleEvent
{
    public string EventType => "TicketEntityLinked";
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public TicketEntityLinkedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        Guid entityId, string entityTypeName, string entityName, Guid? departmentId, Guid ticketTypeId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        // A ticket with no department stores null under ticket.departmentId instead of leaving the
        // key out.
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
