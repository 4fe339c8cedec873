/*
 * Request to deactivate a ticket type by id, gated by the ticket-type management permission and
 * marked auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

public record DeactivateTicketTypeCommand(Guid Id)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
