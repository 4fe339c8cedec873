using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Recipe cost roll-up. Caller can scope to a product, a store, or both.
/// </summary>
public record RecipeCostQuery(
    Guid? ProductId = null,
    Guid? StoreId = null)
    : IRequest<List<RecipeCostDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// This uses the same gates as the units-of-measure list. Both ids default to null, so an empty
    /// query carries neither scope.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}
