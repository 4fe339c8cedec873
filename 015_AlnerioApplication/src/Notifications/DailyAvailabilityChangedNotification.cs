/*
 * Immutable message pairing one branch identifier with a read-only list of product identifiers.
 */
namespace Alnerio.Application.Notifications;

public record DailyAvailabilityChangedNotification(
    Guid BranchId,
    IReadOnlyList<Guid> ProductIds);
