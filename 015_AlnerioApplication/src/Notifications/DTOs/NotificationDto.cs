/*
 * Shapes one notification for callers; Severity and Source may be null.
 */
namespace Alnerio.Application.Notifications.DTOs;

public record NotificationDto(Guid Id, string Message, string? Severity, bool IsRead, DateTime CreatedAt, string? Source);
