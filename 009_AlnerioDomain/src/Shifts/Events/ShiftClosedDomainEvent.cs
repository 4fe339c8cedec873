/*
 * A notification raised when a shift closes, carrying the expected cash, the counted cash and
 * their variance, with OccurredAt set at construction.
 */
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Domain.Shifts.Events;

public record ShiftClosedDomainEvent(
    Guid ShiftId,
    Guid TenantId,
    Guid BranchId,
    Guid UserId,
    decimal ExpectedCash,
    decimal ActualCash,
    decimal Variance,
    Guid? DrawerTerminalId = null) : IDomainEvent, INotification
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
