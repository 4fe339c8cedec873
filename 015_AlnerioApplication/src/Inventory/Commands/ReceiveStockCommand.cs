/*
 * Declares the request to receive stock of an item at a branch, which yields a stock movement;
 * explicit interface members supply its permission and feature strings.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// SerialNumbers and StoreId default to null, so callers may omit them, and they must stay last in
/// the parameter list.
/// </summary>
public record ReceiveStockCommand(
    Guid InventoryItemId,
    Guid BranchId,
    decimal Quantity,
    Guid UomId,
    decimal CostPerUnit,
    string? BatchNumber,
    DateTime? ExpiryDate,
    string? Reference,
    List<string>? SerialNumbers = null,
    Guid? StoreId = null) : IRequest<StockMovementDto>, IRequirePermission, IRequireFeature, IAuditableCommand, IInventoryItemCommand
{
    string IRequirePermission.RequiredPermission => "inventory:receive";

    string IRequireFeature.RequiredFeature => "Inventory";
}
