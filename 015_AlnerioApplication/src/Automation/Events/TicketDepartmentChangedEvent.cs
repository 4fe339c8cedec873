/*
 * Builds the rule event raised when a ticket moves to another department. The constructor stores
 * tenant, branch and the moving user on properties, then fills a read-only key-value map that rule
 * conditions and templates read by path. Old and new type ids are kept beside the departments.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a ticket moves to a different department.
/// API: {{ticket.id}}, {{ticket.departmentId}}, {{ticket.ticketTypeId}},
///      {{ticket.oldDepartmentId}}, {{ticket.oldTypeId}}, {{ticket.newTypeId}}.
/// </summary>
public class TicketDepartmentChangedEvent : IRuleEvent
{
    public string EventType => "TicketDepartmentChanged";
    /// <summary>
    /// Stamped once, when the object is constructed, in UTC.
    /// </summary>
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public TicketDepartmentChangedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid movedByUserId,
        Guid? oldDepartmentId, Guid newDepartmentId, Guid oldTicketTypeId, Guid newTicketTypeId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = movedByUserId;

        // A null oldDepartmentId is stored as a null value rather than omitted.
        // ticket.ticketTypeId repeats the new type id, and every ticket event in this set fills
        // that key.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.oldDepartmentId"] = oldDepartmentId,
            ["ticket.departmentId"] = newDepartmentId,
            ["ticket.oldTypeId"] = oldTicketTypeId,
            ["ticket.newTypeId"] = newTicketTypeId,
            ["ticket.ticketTypeId"] = newTicketTypeId,
        };
    }
}
