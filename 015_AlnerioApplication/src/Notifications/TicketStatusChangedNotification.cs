namespace Alnerio.Application.Notifications;

/// <summary>
/// Raised when a ticket enters a different status group or state.
/// </summary>
public record TicketStatusChangedNotification(
    Guid TicketId,
    Guid BranchId,
    Guid GroupId,
    Guid StateId,
    string GroupCode,
    string StateCode,
    DateTime ChangedAt);
