/*
 * Declares the request to set an order line's quantity to an absolute value on a given ticket. It
 * returns the updated ticket DTO and is marked auditable and permission-gated.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Sets a line's quantity to an absolute value.
/// </summary>
public record SetOrderLineQuantityCommand(
    Guid TicketId,
    Guid OrderLineId,
    decimal Quantity) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The quantity change uses the same permission string as ticket creation, not the price-change
    /// permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
