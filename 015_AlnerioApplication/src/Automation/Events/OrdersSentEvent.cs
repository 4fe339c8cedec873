/*
 * Turns a batch of sent ticket lines into an event that implements IBeforeSaveRuleEvent rather
 * than IRuleEvent. Ticket, type, department, terminal and the sent line ids go into dotted-key
 * properties.
 */
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Events;

public class OrdersSentEvent : IBeforeSaveRuleEvent
{
    public string EventType => "OrdersSent";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public OrdersSentEvent(
        Guid ticketId,
        Guid tenantId,
        Guid branchId,
        Guid userId,
        Guid ticketTypeId,
        Guid? departmentId,
        Guid? terminalId,
        IReadOnlyList<Guid> sentLineIds)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["ticket.ticketTypeId"] = ticketTypeId,
            ["ticket.typeId"] = ticketTypeId,
            ["ticket.departmentId"] = departmentId,
            ["terminal.id"] = terminalId,
            ["order.sentLineIds"] = sentLineIds,
            ["order.lineCount"] = sentLineIds.Count
        };
    }
}
