using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Counts available serials for an item at a branch/store.
/// </summary>
public record CountAvailableSerialsQuery(
    Guid InventoryItemId,
    Guid BranchId,
    Guid? StoreId = null
) : IRequest<int>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Callers need the "inventory:view" permission and the tenant needs the "Inventory" feature. A
    /// null StoreId leaves the scope at the branch.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
    string IRequireFeature.RequiredFeature => "Inventory";
}
