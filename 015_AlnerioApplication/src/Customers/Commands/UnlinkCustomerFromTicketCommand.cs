/*
 * Carries only a ticket id, returns a TicketDto, and reports pos:receive_payment as its required
 * permission, unlike the pos:create_ticket on the linking command.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Customers.Commands;

public record UnlinkCustomerFromTicketCommand(Guid TicketId)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
}
