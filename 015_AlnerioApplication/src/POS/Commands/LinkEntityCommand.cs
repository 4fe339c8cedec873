/*
 * Declares the command that links a named, typed entity to a ticket and returns the updated
 * ticket, with a permission check and auditing.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.ValueObjects;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public partial record LinkEntityCommand(
    Guid TicketId,
    Guid EntityId,
    string EntityTypeName,
    string EntityName,
    bool IsEntryLink = false
) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Linking reuses the ticket-creation permission, so any caller allowed to create tickets may
    /// also link entities.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
