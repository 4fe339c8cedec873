/*
 * Joins kitchen order lines to their kitchen tickets for one POS ticket and returns each order
 * line id mapped to its kitchen ticket's state name.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.KDS.Queries;

public class GetTicketKdsStatusQueryHandler : IRequestHandler<GetTicketKdsStatusQuery, TicketKdsStatusDto>
{
    private readonly ITenantDbContext _db;

    public GetTicketKdsStatusQueryHandler(ITenantDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// If no line has been fired, the result is an empty dictionary. ToDictionaryAsync throws on a
    /// duplicate key, so an order line found on two kitchen tickets fails the whole query.
    /// </summary>
    public async Task<TicketKdsStatusDto> Handle(GetTicketKdsStatusQuery request, CancellationToken ct)
    {
        // Map OrderLineId → KdsTicketState name.
        // Only lines that have been fired (sent to KDS) are included.
        var states = await (
            from ol in _db.KdsOrderLines.AsNoTracking()
            join kt in _db.KdsTickets.AsNoTracking() on ol.KdsTicketId equals kt.Id
            where ol.OrderLineId != null && kt.TicketId == request.TicketId
            select new { ol.OrderLineId, State = kt.State.ToString() }
        ).ToDictionaryAsync(x => x.OrderLineId!.Value, x => x.State, ct);

        return new TicketKdsStatusDto(states);
    }
}
