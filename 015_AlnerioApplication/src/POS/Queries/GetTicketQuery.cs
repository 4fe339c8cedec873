/*
 * Loads one ticket by id, read-only, with its order lines (and their modifiers and recipe
 * customizations), payments, calculations, entity links and tags. It then hands the ticket to
 * TicketOperations.MapWithStatusesAsync to build the returned DTO. A missing id raises
 * NotFoundException instead of returning null. The query record declares both a single required
 * permission and an any-of permission list for the request pipeline to check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;



namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Get a specific ticket with all details.
/// </summary>
public record GetTicketQuery(Guid TicketId) : IRequest<DTOs.TicketDto>, IRequireAnyPermission, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
    [
        "pos:create_ticket",
        "pos:receive_payment"
    ];
}

/// <summary>
/// Handler for getting a ticket.
/// </summary>
public class GetTicketQueryHandler : IRequestHandler<GetTicketQuery, DTOs.TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetTicketQueryHandler> _logger;

    public GetTicketQueryHandler(
        ITenantDbContext db,
        ILogger<GetTicketQueryHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<DTOs.TicketDto> Handle(GetTicketQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting ticket {TicketId}", request.TicketId);

        // AsSplitQuery sends a separate SQL query for each included collection instead of one wide
        // join, so the several collections (two of them under the order lines) don't multiply each
        // other's rows. AsNoTracking fits because the entity is only read and mapped, never saved.
        var ticket = await _db.Tickets
            .AsNoTracking()
            .AsSplitQuery()
            .Include(t => t.OrderLines)
                .ThenInclude(o => o.Modifiers)
            .Include(t => t.OrderLines)
                .ThenInclude(o => o.RecipeCustomizations)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct);

        if (ticket is null)
            throw new Application.Common.Exceptions.NotFoundException("Ticket", request.TicketId);

        // Same status hydration as ticket search.
        return await TicketOperations.MapWithStatusesAsync(_db, ticket, ct);
    }
}
