using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Input for a single line within <see cref="CreatePurchaseOrderCommand"/>.
/// </summary>
public record CreatePurchaseOrderLineInput(
    Guid InventoryItemId,
    decimal Quantity,
    Guid UomId,
    decimal UnitCost
);

/// <summary>
/// Command to create a new draft PurchaseOrder with one or more lines.
/// </summary>
public record CreatePurchaseOrderCommand(
    string PoNumber,
    Guid SupplierId,
    Guid BranchId,
    DateTime? ExpectedDeliveryDate,
    string? Notes,
    List<CreatePurchaseOrderLineInput> Lines,
    Guid? StoreId = null
) : IRequest<PurchaseOrderDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Callers without this permission string are turned away before the handler runs; the check is
    /// keyed on the exact text.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
    /// <summary>
    /// The order can only be created while the Procurement feature is enabled, whatever the
    /// caller's permissions.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Procurement";
}
