/*
 * Immutable record holding one action's type, JSON-encoded parameters, sort position and
 * error-handling flag.
 */
namespace Alnerio.Application.Automation.DTOs;

public record RuleActionDto(Guid Id, string ActionType, string ParametersJson, int SortOrder, string ExecutionMode, bool ContinueOnError);
