/*
 * Requests that physical counts be applied per item for one branch, returning stock movement DTOs
 * and declaring its permission, feature and audit markers through interfaces.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

public record ReconciliationAdjustment(
    Guid InventoryItemId,
    decimal PhysicalCount,
    List<string>? SerialNumbers = null,
    Guid? StoreId = null
);

public record ApplyReconciliationCommand(
    Guid BranchId,
    List<ReconciliationAdjustment> Adjustments,
    Guid? StoreId = null
) : IRequest<List<StockMovementDto>>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// These are explicit implementations, so the strings are reachable only through the interface
    /// types.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:adjust";
    string IRequireFeature.RequiredFeature => "Inventory";
}
