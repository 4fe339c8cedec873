/*
 * Domain exception for a failed rule action that stops the operation; it keeps the cause and puts
 * the rule and action names in Details.
 */
using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Abstractions;

public sealed class RuleActionRefusedException : DomainException
{
    /// <summary>
    /// RuleActionErrors.CodeOf returns this when no domain code is found.
    /// </summary>
    public const string GenericCode = "RULE_ACTION_FAILED";

    public RuleActionRefusedException(string code, string ruleName, string actionType, Exception inner)
        : base(code, $"The rule '{ruleName}' stopped the operation: its action '{actionType}' failed.", inner)
        => Details = new Dictionary<string, object>
        {
            ["ruleName"] = ruleName,
            ["actionType"] = actionType
        };
}
