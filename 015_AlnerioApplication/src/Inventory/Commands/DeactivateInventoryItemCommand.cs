using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

// Deactivates one inventory item. Requires the inventory:manage permission and the Inventory feature.
public record DeactivateInventoryItemCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Same permission and feature as UOM creation, so one grant covers both inventory commands.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string IRequireFeature.RequiredFeature => "Inventory";
}
