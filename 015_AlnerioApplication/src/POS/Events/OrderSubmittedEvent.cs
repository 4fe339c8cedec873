using Alnerio.Domain.Common;

namespace Alnerio.Application.POS.Events;

/// <summary>
/// Rule event for an order line submitted to the kitchen.
/// eventType = "OrderSubmitted".
/// </summary>
public record OrderSubmittedEvent(
    Guid TicketId,
    Guid TenantId,
    Guid BranchId,
    Guid UserId,
    Guid OrderLineId,
    Guid ProductId,
    string ProductNameAr,
    decimal Quantity,
    string OrderLineState,
    Guid? DepartmentId,
    Guid TicketTypeId) : IRuleEvent
{
    /// <summary>
    /// Fixed key the rule engine matches on. Changing it would stop existing rules from firing.
    /// </summary>
    public string EventType => "OrderSubmitted";
    /// <summary>
    /// Set when the record is created, in UTC, unless an initializer overrides it.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Conditionable payload for the rule-set filter, using the shared
    /// ticket.* keys and the order-specific orderLine.* keys.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Properties => new Dictionary<string, object?>
    {
        ["ticket.id"] = TicketId,
        ["orderLine.id"] = OrderLineId,
        ["orderLine.productId"] = ProductId,
        ["orderLine.productNameAr"] = ProductNameAr,
        ["orderLine.quantity"] = Quantity,
        ["orderLine.state"] = OrderLineState,
        ["ticket.departmentId"] = DepartmentId,
        ["ticket.ticketTypeId"] = TicketTypeId
    };
}
