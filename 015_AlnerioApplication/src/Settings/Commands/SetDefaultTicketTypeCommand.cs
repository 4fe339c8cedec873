/*
 * Request naming the ticket type that becomes the tenant's only default; its handler clears the
 * other defaults first.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

public record SetDefaultTicketTypeCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
