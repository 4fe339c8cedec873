/*
 * Immutable record of one logged rule run with its event, status, duration and time.
 */
namespace Alnerio.Application.Automation.DTOs;

public record RuleExecutionLogDto(
    long Id,
    Guid RuleId,
    string RuleName,
    string EventType,
    string Status,
    string? ErrorMessage,
    int DurationMs,
    DateTime ExecutedAt,
    List<RuleExecutionLogActionDto>? Actions = null);
