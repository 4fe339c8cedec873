namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Status holds one of the RuleActionStatuses values as a plain string.
/// </summary>
public sealed record RuleActionOutcome(
    string ActionType,
    string ExecutionMode,
    string Status,
    int DurationMs,
    string? Error = null,
    // When the action failed from a domain/validation error, its domain error code (e.g. PACKAGE_NOT_DELETABLE,
    // VALIDATION), so the execution log names the real cause rather than a generic wrapper.
    string? ErrorCode = null,
    // The skip reason for a Skipped action — the message from the ActionExecutionPolicy that kept it from running.
    // Null for Success/Failed/RolledBack.
    string? Reason = null);
