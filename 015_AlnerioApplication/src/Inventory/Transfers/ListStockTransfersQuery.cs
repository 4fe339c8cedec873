/*
 * Describes a paged request for stock transfer summaries, optionally narrowed by date window,
 * store and inventory item, starting at page 1 with 50 rows, and declares its required permission
 * and feature.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// Window-scoped list of stock transfers with filter pass-through.
/// </summary>
public sealed record ListStockTransfersQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? StoreId = null,
    Guid? InventoryItemId = null,
    int Page = 1,
    int PageSize = 50)
    : IRequest<PagedResult<StockTransferSummaryDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementation keeps this off the record's public members, so it is read only
    /// through an IRequirePermission reference.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
    /// <summary>
    /// Likewise reachable only through IRequireFeature.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
}
