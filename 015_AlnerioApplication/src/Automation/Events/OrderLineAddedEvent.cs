/*
 * Turns one order line added to a ticket into a rule event. Ticket, line, product, quantity, line
 * count, department and ticket type go into the dotted-key bag, while tenant, branch and user stay
 * top-level.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.Events;

public class OrderLineAddedEvent : IRuleEvent
{
    public string EventType => "OrderLineAdded";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// ticketId comes before tenantId here, unlike EntityStateChangedEvent, so positional calls
    /// must follow this order.
    /// </summary>
    public OrderLineAddedEvent(
        Guid ticketId,
        Guid tenantId,
        Guid branchId,
        Guid userId,
        Guid orderLineId,
        Guid productId,
        decimal quantity,
        int lineCountAfterAdd,
        Guid? departmentId,
        Guid ticketTypeId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["orderLine.id"] = orderLineId,
            ["product.id"] = productId,
            ["orderLine.quantity"] = quantity,
            ["ticket.lineCount"] = lineCountAfterAdd,
            ["ticket.departmentId"] = departmentId,
            ["ticket.ticketTypeId"] = ticketTypeId
        };
    }
}
