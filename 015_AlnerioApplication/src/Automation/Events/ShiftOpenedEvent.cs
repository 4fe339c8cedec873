/*
 * Turns an opening shift into a rule event, with the shift id, opening balance and optional drawer
 * terminal in dotted-key properties beside top-level tenant, branch and user.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.Events;

public class ShiftOpenedEvent : IRuleEvent
{
    public string EventType => "ShiftOpened";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public ShiftOpenedEvent(
        Guid shiftId,
        Guid tenantId,
        Guid branchId,
        Guid userId,
        decimal openingBalance,
        Guid? drawerTerminalId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["shift.id"] = shiftId,
            ["shift.openingBalance"] = openingBalance,
            ["shift.drawerTerminalId"] = drawerTerminalId
        };
    }
}
