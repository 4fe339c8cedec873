/*
 * A command that asks to discard a ticket by id and gates it behind the ticket-creation
 * permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public record DiscardEmptyTicketCommand(Guid TicketId)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
