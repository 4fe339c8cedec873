/*
 * Query record asking for a supplier return price hint for one inventory item at a branch,
 * optionally narrowed to a store, and naming the permission and feature it requires.
 */
using System;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Returns;

public sealed record GetSupplierReturnPriceHintQuery(
    Guid SupplierId,
    Guid InventoryItemId,
    Guid BranchId,
    Guid? StoreId = null) : IRequest<SupplierReturnPriceHintDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementation keeps these requirement strings off the record's own members, so
    /// they are reachable only through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
    string? IRequireFeature.RequiredFeature => "Procurement";
}
