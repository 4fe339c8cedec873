using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Writes rule-execution records — one per rule that fired for an event.
/// The host adapts this onto its own execution log.
/// </summary>
public interface IRuleExecutionRecorder
{
    /// <summary>
    /// Receives all records for one event in a single call.
    /// </summary>
    Task RecordAsync(IRuleEvent ruleEvent, IReadOnlyList<RuleExecutionRecord> records, CancellationToken ct);
}
