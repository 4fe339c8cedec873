namespace Alnerio.Application.Inventory.Commands;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

/// <summary>
/// Represents a command to update an existing inventory item.
/// </summary>
public record UpdateInventoryItemCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    string? Description,
    Guid? CategoryId,
    string? Barcode,
    string? CostingMethod = null,
    int? WarrantyPeriodMonths = null
) : IRequest<InventoryItemDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>The permission required to execute this command.</summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";

    /// <summary>The feature module required for this command.</summary>
    string IRequireFeature.RequiredFeature => "Inventory";
}
