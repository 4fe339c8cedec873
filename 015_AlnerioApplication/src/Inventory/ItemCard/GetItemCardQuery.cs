using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Карточка строки баланса: хронология движений одного номенклатурного
/// элемента за период, постранично или целиком.
/// </summary>
public sealed record GetItemCardQuery(
    Guid ItemId,
    Guid? BranchId = null,
    DateOnly? From = null,
    DateOnly? To = null,
    int Page = 1,
    bool All = false,
    Guid? StoreId = null)
    : IRequest<ItemCardDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Opening the card needs inventory:view and the Inventory feature. Cost visibility is decided
    /// separately in the handler, from reports:view.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";

    string IRequireFeature.RequiredFeature => "Inventory";
}
