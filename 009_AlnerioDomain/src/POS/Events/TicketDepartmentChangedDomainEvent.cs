/*
 * Immutable event for a ticket moved between departments and ticket types; the previous department
 * may be absent.
 */
namespace Alnerio.Domain.POS.Events;

public record TicketDepartmentChangedDomainEvent(
    Guid TicketId, Guid TenantId, Guid BranchId, Guid MovedByUserId, Guid? OldDepartmentId, Guid NewDepartmentId, Guid OldTicketTypeId, Guid NewTicketTypeId
) : Common.IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
