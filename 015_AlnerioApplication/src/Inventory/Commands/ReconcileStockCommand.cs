/*
 * A mediator request for stock discrepancies in a branch, optionally narrowed to a store, that
 * needs a permission and a feature.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

public record ReconcileStockCommand(
    Guid? BranchId,
    Guid? StoreId = null) : IRequest<List<StockDiscrepancyDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// These are explicit interface members, so they are read only through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string IRequireFeature.RequiredFeature => "Inventory";
}
