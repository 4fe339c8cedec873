/*
 * A notification raised when a shift opens, carrying its opening balance; Shift passes a null
 * DrawerTerminalId for branch-wide shifts.
 */
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Domain.Shifts.Events;

public record ShiftOpenedDomainEvent(
    Guid ShiftId,
    Guid TenantId,
    Guid BranchId,
    Guid UserId,
    decimal OpeningBalance,
    Guid? DrawerTerminalId = null) : IDomainEvent, INotification
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
