/*
 * Immutable record pairing an action type with its status, plus optional error details.
 */
namespace Alnerio.Application.Automation.DTOs;

public record RuleExecutionLogActionDto(
    string ActionType,
    string Status,
    string? ErrorCode,
    string? Reason);
