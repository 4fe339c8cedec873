/*
 * Describes a manual stock adjustment as a request that returns a StockMovementDto, and its
 * interfaces mark it as auditable and tied to an inventory item.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Manual stock adjustment.
/// <c>SerialNumbers</c> and <c>StoreId</c> are optional.
/// </summary>
public record AdjustStockCommand(
    Guid InventoryItemId,
    Guid BranchId,
    decimal Quantity,
    Guid UomId,
    string Reason,
    List<string>? SerialNumbers = null,
    Guid? StoreId = null)
    : IRequest<StockMovementDto>, IRequirePermission, IRequireFeature, IAuditableCommand, IInventoryItemCommand
{
    /// <summary>
    /// These explicit implementations are reachable only through the interfaces, so they never
    /// become public properties of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:adjust";
    string IRequireFeature.RequiredFeature => "Inventory";
}
