/*
 * Immutable event for a ticket's state change, with its current totals.
 */
namespace Alnerio.Domain.POS.Events;

public record TicketStateChangedDomainEvent(
    Guid TicketId, Guid TenantId, Guid BranchId, Guid UserId, string PreviousState, string NewState, decimal GrandTotal, decimal TotalPaid, string Currency, Guid? DepartmentId, Guid TicketTypeId
) : Common.IDomainEvent
{
    /// <summary>
    /// Stamped at construction; record equality includes it.
    /// </summary>
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
