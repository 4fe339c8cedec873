/*
 * Records a ticket switching ticket type, with the old and new type ids and codes. OccurredAt is
 * stamped in UTC when the record is created.
 */
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Domain.POS.Events;

public record TicketTypeChangedDomainEvent(
    Guid TicketId,
    Guid TenantId,
    Guid BranchId,
    Guid ChangedByUserId,
    Guid OldTicketTypeId,
    string OldTicketTypeCode,
    Guid NewTicketTypeId,
    string NewTicketTypeCode,
    Guid? DepartmentId) : IDomainEvent, INotification
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
