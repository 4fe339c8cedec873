using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// One recipe line: how much of a stock item the product consumes, in the given unit of measure.
/// </summary>
public record RecipeLineRequest(Guid InventoryItemId, decimal Quantity, Guid UomId);

/// <summary>
/// Replaces the BOM for a product in one shot: a list of lines passed
/// in wholesale.
/// </summary>
public record SetProductRecipeCommand(Guid ProductId, List<RecipeLineRequest> Lines)
    : IRequest<List<RecipeLineDto>>, IRequirePermission, IAuditableCommand, IRequireFeature
{
    /// <summary>
    /// Explicit implementations keep the permission and feature keys off the record's public
    /// surface and out of its value equality.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string? IRequireFeature.RequiredFeature => "Inventory";
}
