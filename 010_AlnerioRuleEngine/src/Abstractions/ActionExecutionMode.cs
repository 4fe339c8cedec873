namespace Alnerio.RuleEngine.Abstractions;

/// How an action is executed within a rule evaluation.
public enum ActionExecutionMode
{
    /// <summary>
    /// Runs inside the rule's unit of work.
    /// </summary>
    Transactional,
    /// <summary>
    /// Runs outside the request.
    /// </summary>
    FireAndForget
}
