/*
 * Attaches an existing customer to a ticket by writing the customer's id and name straight into
 * the ticket row with one update statement. It then returns the ticket as reloaded by
 * TicketOperations. The customer is checked first and the ticket through the affected-row count,
 * and whichever one is missing raises NotFoundException.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Customers.Commands;

public record LinkCustomerToTicketCommand(Guid TicketId, Guid CustomerId)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public class LinkCustomerToTicketCommandHandler : IRequestHandler<LinkCustomerToTicketCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<LinkCustomerToTicketCommandHandler> _logger;

    public LinkCustomerToTicketCommandHandler(ITenantDbContext db, ILogger<LinkCustomerToTicketCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(LinkCustomerToTicketCommand request, CancellationToken ct)
    {
        // The query projects only Id and Name, the two values the update needs, so no full entity
        // is read or tracked.
        var customer = await _db.Customers
            .AsNoTracking()
            .Where(c => c.Id == request.CustomerId)
            .Select(c => new { c.Id, c.Name })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Customer", request.CustomerId);

        // ExecuteUpdateAsync runs in the database without the change tracker or SaveChangesAsync
        // and returns the number of rows changed. The name is stored on the ticket as it reads at
        // this moment.
        var updated = await _db.Tickets
            .Where(t => t.Id == request.TicketId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.CustomerId, customer.Id)
                .SetProperty(t => t.CustomerName, customer.Name), ct);

        // Zero rows means no ticket matched that id. For example, a valid customer paired with an
        // unknown ticket passes the first lookup but fails here.
        if (updated == 0)
            throw new NotFoundException("Ticket", request.TicketId);

        _logger.LogInformation("Linked customer {CustomerId} to ticket {TicketId}", request.CustomerId, request.TicketId);

        // The ticket is reloaded instead of mapped from memory, because this handler holds no
        // ticket entity that carries the values just written.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
