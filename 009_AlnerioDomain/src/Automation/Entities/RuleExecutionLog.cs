/*
 * Records one run of an automation rule for a tenant: the rule's id and name, the event type, a
 * status string, action results as a JSON string, an optional error message and the duration in
 * milliseconds.
 */
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

public class RuleExecutionLog : ITenantScoped
{
    /// <summary>
    /// Unlike the other automation entities, the log does not derive from Entity; its long Id has a
    /// public setter and Create leaves it at zero.
    /// </summary>
    public long Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid RuleId { get; private set; }
    public string RuleName { get; private set; } = string.Empty;
    public string EventType { get; private set; } = string.Empty;
    public string Status { get; private set; } = "Success";
    public string ActionsResultJson { get; private set; } = "{}";
    public string? ErrorMessage { get; private set; }
    public int DurationMs { get; private set; }
    public DateTime ExecutedAt { get; private set; }

    private RuleExecutionLog() { }

    public static RuleExecutionLog Create(Guid tenantId, Guid ruleId, string ruleName, string eventType,
        string status, string actionsResultJson, string? errorMessage, int durationMs)
    {
        // ExecutedAt is taken from the UTC clock when Create runs rather than passed in, and
        // Create sets every other field from its arguments.
        return new RuleExecutionLog
        {
            TenantId = tenantId,
            RuleId = ruleId,
            RuleName = ruleName,
            EventType = eventType,
            Status = status,
            ActionsResultJson = actionsResultJson,
            ErrorMessage = errorMessage,
            DurationMs = durationMs,
            ExecutedAt = DateTime.UtcNow
        };
    }
}
