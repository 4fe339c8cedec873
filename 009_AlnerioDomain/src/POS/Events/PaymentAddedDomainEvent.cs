/*
 * Immutable event for a payment added to a ticket, carrying the resulting totals and remaining
 * balance, timestamped in UTC.
 */
namespace Alnerio.Domain.POS.Events;

public record PaymentAddedDomainEvent(
    Guid TicketId, Guid TenantId, Guid BranchId, Guid UserId, decimal PaymentAmount, string PaymentMethodName, decimal GrandTotal, decimal TotalPaid, decimal RemainingBalance, string Currency, Guid? DepartmentId, Guid TicketTypeId
) : Common.IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
