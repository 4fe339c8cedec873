/*
 * Defines a request to reopen a ticket with a required reason and optional held entities,
 * returning a TicketDto. It is marked auditable and requires the reopen permission.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;

using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;



public record ReopenTicketCommand(
    Guid TicketId,
    string Reason,
    string? HeldEntities = null
) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation: the permission string is visible only through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:reopen_ticket";
}
