/*
 * Declares a request for an item's last receive cost per unit, keyed by item, unit of measure and
 * branch, with an optional store.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries;

public record GetLastReceiveCostQuery(
    Guid InventoryItemId,
    Guid UomId,
    Guid BranchId,
    Guid? StoreId) : IRequest<LastReceiveCostDto>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:receive";
}

/// <summary>
/// Both values are nullable.
/// </summary>
public record LastReceiveCostDto(decimal? CostPerUnit, DateTime? ReceivedAt);
