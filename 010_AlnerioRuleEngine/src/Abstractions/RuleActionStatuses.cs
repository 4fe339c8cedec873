namespace Alnerio.RuleEngine.Abstractions;

/// The persisted outcome ("status") of one rule-action execution.
public static class RuleActionStatuses
{
    public const string Success = "Success";
    public const string Failed = "Failed";      // ran and threw
    public const string Skipped = "Skipped";    // filtered out by an ActionExecutionPolicy, before running
    /// <summary>
    /// Only successful actions can become RolledBack.
    /// </summary>
    public const string RolledBack = "RolledBack"; // succeeded, then undone after a later abort in the pipeline
}
