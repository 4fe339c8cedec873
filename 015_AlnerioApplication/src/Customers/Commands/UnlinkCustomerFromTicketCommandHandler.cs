/*
 * Clears the customer link on a ticket with one database UPDATE, throws NotFoundException when no
 * row matched, then returns the ticket read back and mapped to a TicketDto.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Customers.Commands;

/// <summary>Handler for UnlinkCustomerFromTicketCommand.</summary>
public class UnlinkCustomerFromTicketCommandHandler
    : IRequestHandler<UnlinkCustomerFromTicketCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<UnlinkCustomerFromTicketCommandHandler> _logger;

    public UnlinkCustomerFromTicketCommandHandler(ITenantDbContext db, ILogger<UnlinkCustomerFromTicketCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(UnlinkCustomerFromTicketCommand request, CancellationToken ct)
    {
        // ExecuteUpdateAsync writes straight to the database without loading or tracking the
        // ticket, so no SaveChangesAsync is needed; id and name are nulled together so no stale
        // name remains.
        var touched = await _db.Tickets
            .Where(t => t.Id == request.TicketId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.CustomerId, (Guid?)null)
                .SetProperty(t => t.CustomerName, (string?)null), ct);
        // The result is the number of rows changed, so zero means no ticket matched the id.
        if (touched == 0)
        {
            throw new NotFoundException(nameof(Ticket), request.TicketId);
        }
        _logger.LogInformation("Unlinked customer from ticket {TicketId}", request.TicketId);
        // The ticket is read back rather than built in memory, since a bulk update leaves already
        // tracked entities unchanged.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
