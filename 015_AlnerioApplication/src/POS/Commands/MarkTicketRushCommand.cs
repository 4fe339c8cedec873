/*
 * Asks for a ticket to be marked rush, gated by the ticket-creation permission and audited.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public record MarkTicketRushCommand(Guid TicketId) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
