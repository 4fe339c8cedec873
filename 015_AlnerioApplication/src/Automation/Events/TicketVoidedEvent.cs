/*
 * Rule event for voiding a ticket. Scope ids go on properties, while the ticket's prior state,
 * total, reason, currency and location ids go into a map keyed by template path.
 */
using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a ticket is voided.
/// API: {{ticket.id}}, {{ticket.previousState}}, {{ticket.grandTotal}},
///      {{ticket.voidReason}}, {{ticket.currency}}, {{ticket.departmentId}}, {{ticket.ticketTypeId}}.
/// </summary>
public class TicketVoidedEvent : IRuleEvent
{
    public string EventType => "TicketVoided";
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    public TicketVoidedEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        string previousState, decimal grandTotalBeforeVoid,
        string voidReason, string currency,
        Guid? departmentId, Guid ticketTypeId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        // ticket.grandTotal here holds the total the caller captured before the void, under the
        // same key TicketStateChangedEvent uses, so one template can print either. previousState
        // and voidReason are stored unchanged.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.previousState"] = previousState,
            ["ticket.grandTotal"] = grandTotalBeforeVoid,
            ["ticket.voidReason"] = voidReason,
            ["ticket.currency"] = currency,
            ["ticket.departmentId"] = departmentId,
            ["ticket.ticketTypeId"] = ticketTypeId,
        };
    }
}
