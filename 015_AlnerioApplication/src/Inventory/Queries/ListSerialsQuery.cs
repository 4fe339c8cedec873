/*
 * Requests the serial-number DTOs of one item in one branch, optionally narrowed by status and
 * store.
 */
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Inventory.DTOs;

namespace Alnerio.Application.Inventory.Queries;

public record ListSerialsQuery(
    Guid InventoryItemId,
    Guid BranchId,
    string? Status = null,
    Guid? StoreId = null
) : IRequest<List<SerialNumberDto>>, IRequirePermission, Common.Interfaces.IRequireFeature
{
    /// <summary>
    /// Explicit implementations give the permission and feature keys required for this request.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
    string Common.Interfaces.IRequireFeature.RequiredFeature => "Inventory";
}
