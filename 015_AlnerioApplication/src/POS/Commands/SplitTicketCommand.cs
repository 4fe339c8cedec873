using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Splits selected order lines off a source ticket into a new draft ticket.
/// </summary>
public record SplitTicketCommand(
    Guid TicketId,
    IReadOnlyList<Guid> OrderLineIds) : IRequest<SplitTicketResult>, IRequirePermission, IRequirePosReady, IAuditableCommand
{
    /// <summary>
    /// This takes a different permission from the ticket-editing commands, so a user who can create
    /// tickets cannot always split them.
    /// </summary>
    string? IRequirePermission.RequiredPermission => "pos:move_orders";
}

/// <summary>
/// The result of splitting a ticket.
/// </summary>
public record SplitTicketResult(
    TicketDto Source,
    TicketDto New);
