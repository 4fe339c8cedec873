/*
 * Summarizes one fired rule's execution, with its action outcomes, for the recorder.
 */
namespace Alnerio.RuleEngine.Abstractions;

public sealed record RuleExecutionRecord(
    Guid RuleId,
    string RuleName,
    string EventType,
    bool Succeeded,
    IReadOnlyList<RuleActionOutcome> Actions,
    string? ErrorMessage,
    int DurationMs,
    bool Stopped = false,
    bool Refused = false)
{
    /// <summary>
    /// A succeeded rule reads Skipped only when all its actions were skipped and at least one has a
    /// reason; zero actions give Success.
    /// </summary>
    public string Status => Succeeded
        ? Actions.Count > 0 && Actions.All(a => a.Status == "Skipped") && Actions.Any(a => a.Reason != null) ? "Skipped" : "Success"
        : "Failed";
}
