/*
 * Immutable record linking two state names, with an optional required permission string.
 */
namespace Alnerio.Application.Automation.DTOs;

public record TicketTransitionDto(
    Guid Id,
    string FromState,
    string ToState,
    string? RequiredPermission);
