using System;
using System.Collections.Generic;
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Events;

/// <summary>
/// Fires when a KDS ticket's foods are firing — the signal to prepare.
/// API: {{ticket.id}}, {{ticket.ticketTypeId}} (the KDS station that fired),
///      {{ticket.typeId}} (alias), {{ticket.departmentId}}, {{terminal.id}},
///      {{kds.stationCount}}.
/// </summary>
public class TicketKitchenReadyEvent : IRuleEvent
{
    public string EventType => "TicketKitchenReady";
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// stationCount is stored unchanged, with no range check.
    /// </summary>
    public TicketKitchenReadyEvent(Guid ticketId, Guid tenantId, Guid branchId, Guid userId,
        Guid ticketTypeId, Guid? departmentId, Guid? terminalId, int stationCount)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;

        // ticket.typeId is an alias that holds the same value as ticket.ticketTypeId, the station
        // that fired. The nullable terminal and department ids are stored as null when absent.
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.ticketTypeId"] = ticketTypeId,
            ["ticket.typeId"] = ticketTypeId,
            ["ticket.departmentId"] = departmentId,
            ["terminal.id"] = terminalId,
            ["kds.stationCount"] = stationCount
        };
    }
}
