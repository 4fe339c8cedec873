/*
 * Declares the request that moves an entity instance to ready from a stated current state. It
 * returns the instance DTO, requires the ticket-creation permission and is audited.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;

namespace Alnerio.Application.Entities.Commands;

public partial record MarkEntityReadyCommand(Guid EntityInstanceId, string FromState) : IRequest<EntityInstanceDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
