/*
 * Carries an RMA id, an action name, optional notes and an optional store id. Dispatching it
 * requires the rma:manage permission, and it is marked as auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Advances an RMA through its state machine.
/// </summary>
public record UpdateRmaStatusCommand(
    Guid RmaId,
    string Action,
    string? Notes = null,
    Guid? StoreId = null
) : IRequest<RmaRequestDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "rma:manage";
}
