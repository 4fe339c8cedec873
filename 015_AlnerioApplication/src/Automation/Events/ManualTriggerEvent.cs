/*
 * Carries a manual rule trigger: the caller's tenant, branch and user, plus a command key and an
 * optional ticket id in the property bag.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.Events;

public class ManualTriggerEvent : IRuleEvent
{
    public string EventType => "ManualTrigger";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public ManualTriggerEvent(
        Guid tenantId,
        Guid branchId,
        Guid userId,
        string commandKey,
        Guid? ticketId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        // Both keys are always present; ticket.id holds null when no ticket was given.
        Properties = new Dictionary<string, object>
        {
            ["command.key"] = commandKey,
            ["ticket.id"] = ticketId
        };
    }
}
