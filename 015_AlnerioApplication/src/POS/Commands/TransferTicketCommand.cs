/*
 * Mediator request carrying a ticket id and a target entity instance id, answered with a TicketDto
 * and marked for permission checks and auditing.
 */
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public record TransferTicketCommand(Guid TicketId, Guid TargetEntityInstanceId) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation hides this from the record's public members; it asks for the
    /// ticket-creation permission rather than a separate transfer one.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
