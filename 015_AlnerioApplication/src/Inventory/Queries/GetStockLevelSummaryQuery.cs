/*
 * Describes a request for a stock level summary, optionally narrowed to one branch or store, along
 * with the feature and permission it needs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries;

public record GetStockLevelSummaryQuery(
    Guid? BranchId = null,
    Guid? StoreId = null) : IRequest<StockLevelSummaryDto>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementations keep these requirement strings off the record's public
    /// members.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}
