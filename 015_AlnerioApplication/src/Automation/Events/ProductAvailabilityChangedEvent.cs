/*
 * Turns a change to a product's availability into a rule event. Product, branch, terminal, action,
 * remaining quantity, business date and policy go into dotted-key properties.
 */
using Alnerio.Domain.Common;
using System.Globalization;

namespace Alnerio.Application.Automation.Events;

public class ProductAvailabilityChangedEvent : IRuleEvent
{
    public string EventType => "ProductAvailabilityChanged";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public ProductAvailabilityChangedEvent(
        Guid tenantId,
        Guid branchId,
        Guid userId,
        Guid? terminalId,
        Guid productId,
        string action,
        decimal remaining,
        DateOnly businessDate,
        string policy)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["product.id"] = productId,
            ["branch.id"] = branchId,
            ["terminal.id"] = terminalId,
            ["availability.action"] = action,
            ["availability.remaining"] = remaining,
            ["availability.businessDate"] = businessDate.ToString(
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture),
            ["availability.policy"] = policy,
        };
    }
}
