/*
 * Carries the Id of a Uom to delete. The explicit interface members ask for the inventory:manage
 * permission and the Inventory feature, and the command is marked auditable.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Inventory.Commands;

public record DeleteUomCommand(Guid Id) : IRequest, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string IRequireFeature.RequiredFeature => "Inventory";
}
