/*
 * Turns a newly created ticket into a rule event, recording its state, currency, department,
 * ticket type and whether it is a split in dotted-key properties.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.Events;

public class TicketCreatedEvent : IRuleEvent
{
    public string EventType => "TicketCreated";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public TicketCreatedEvent(
        Guid ticketId,
        Guid tenantId,
        Guid branchId,
        Guid userId,
        string state,
        string currency,
        Guid? departmentId,
        Guid? ticketTypeId,
        bool isSplit)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.state"] = state,
            ["ticket.currency"] = currency,
            ["ticket.departmentId"] = departmentId,
            ["ticket.ticketTypeId"] = ticketTypeId,
            ["ticket.isSplit"] = isSplit
        };
    }
}
