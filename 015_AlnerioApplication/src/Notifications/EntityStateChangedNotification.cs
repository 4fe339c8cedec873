/*
 * Immutable message carrying an entity's new state with optional ticket details; the display
 * number defaults to null.
 */
namespace Alnerio.Application.Notifications;

public record EntityStateChangedNotification(
    Guid EntityId,
    Guid EntityTypeId,
    string NewState,
    Guid? TicketId,
    int? TicketNumber,
    string? TicketDisplayNumber = null);
