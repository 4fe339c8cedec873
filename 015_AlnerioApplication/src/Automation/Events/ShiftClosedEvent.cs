/*
 * Turns a closing shift into a rule event carrying the shift id, expected and actual cash, the
 * variance and the optional drawer terminal in dotted-key properties.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.Events;

public class ShiftClosedEvent : IRuleEvent
{
    public string EventType => "ShiftClosed";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public ShiftClosedEvent(
        Guid shiftId,
        Guid tenantId,
        Guid branchId,
        Guid userId,
        decimal expectedCash,
        decimal actualCash,
        decimal variance,
        Guid? drawerTerminalId)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["shift.id"] = shiftId,
            ["shift.expectedCash"] = expectedCash,
            ["shift.actualCash"] = actualCash,
            ["shift.variance"] = variance,
            ["shift.drawerTerminalId"] = drawerTerminalId
        };
    }
}
