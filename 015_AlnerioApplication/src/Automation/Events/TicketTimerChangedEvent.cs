/*
 * Rule event for a billing pass over one ticket play timer, identified by its timer, product and
 * optional entity ids. The constructor sets the scope ids on properties and fills a keyed map. One
 * flag in that map is derived from whether an entity id was given.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a Start / Stop / Resume pass bills a ticket's play timers.
/// API: {{ticket.id}}, {{ticket.ticketTypeId}}, {{ticket.departmentId}}, {{terminal.id}},
///      {{timer.id}}, {{timer.action}} (Start/Stop/Resume),
///      {{timer.hasStation}}, {{timer.billedMinutes}}, {{product.id}}, {{entity.id}}.
/// </summary>
public class TicketTimerChangedEvent : IRuleEvent
{
    public string EventType => "TicketTimerChanged";
    /// <summary>
    /// Captured at construction, in UTC.
    /// </summary>
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public TicketTimerChangedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        Guid ticketTypeId, Guid? departmentId, Guid? terminalId,
        Guid timerId, string action, Guid productId, Guid? entityId, int? billedMinutes)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        // Example: a null entityId gives timer.hasStation false and entity.id null, while a set
        // entityId gives true and that id. A null billedMinutes stays null rather than becoming
        // zero.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.ticketTypeId"] = ticketTypeId,
            ["ticket.departmentId"] = departmentId,
            ["terminal.id"] = terminalId,
            ["timer.id"] = timerId,
            ["timer.action"] = action,
            ["timer.hasStation"] = entityId.HasValue,
            ["timer.billedMinutes"] = billedMinutes,
            ["product.id"] = productId,
            ["entity.id"] = entityId,
        };
    }
}
