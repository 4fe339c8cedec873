/*
 * Immutable message holding a text, its severity string and the name of the originating rule.
 */
namespace Alnerio.Application.Notifications;

public record UserNotification(
    string Message,
    string Severity,
    string RuleName);
