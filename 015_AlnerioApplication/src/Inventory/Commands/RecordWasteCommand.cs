/*
 * Carries a request to record waste for one inventory item, with optional reason code, serial
 * numbers and store, as a mediator request answered with a StockMovementDto. Its interfaces expose
 * fixed permission and feature strings to code that inspects requests through them.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Command to record a waste stock movement for an inventory item.
/// </summary>
public record RecordWasteCommand(
    Guid            InventoryItemId,
    Guid            BranchId,
    decimal         Quantity,
    Guid            UomId,
    string          Reason,
    string?         ReasonCode    = null,
    List<string>?   SerialNumbers = null,
    Guid?           StoreId       = null)
    : IRequest<StockMovementDto>, IBaseRequest, IRequirePermission, IRequireFeature, IAuditableCommand, IInventoryItemCommand
{
    /// <summary>
    /// Explicit implementation, so the string is readable only through IRequirePermission and not
    /// as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:adjust";
    /// <summary>
    /// Being expression-bodied with no backing field, neither string takes part in the record's
    /// value equality or its generated ToString.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
}
