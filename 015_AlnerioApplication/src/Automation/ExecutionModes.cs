using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation;

// Wire names of a rule action's execution mode, as stored on the action row and read by the
// rule engine (the names of ActionExecutionMode).
public static class ExecutionModes
{
    public const string Transactional = nameof(ActionExecutionMode.Transactional);
    public const string FireAndForget = nameof(ActionExecutionMode.FireAndForget);
}
