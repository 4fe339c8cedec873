using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

// The history the dialog lists: one ticket's accepted receipts,
// newest first — the purpose-selected historical archive `register-print-correctness.md`
// specifies (history lists receipts by `ticket_id` + accepted delivery). Tenant scoped by
// the ticket's branch; an unknown ticket surfaces `NotFound`.
public partial record ListTicketReceiptsQuery;

/// <summary>
/// Answers with the ticket's receipt list, throwing `NotFoundException` rather than returning an
/// empty list when the ticket id matches no ticket.
/// </summary>
public class ListTicketReceiptsQueryHandler : IRequestHandler<ListTicketReceiptsQuery, List<ReceiptIssuanceDto>>
{
    private readonly ITenantDbContext _db;

    public ListTicketReceiptsQueryHandler(ITenantDbContext db) => _db = db;

    public async Task<List<ReceiptIssuanceDto>> Handle(ListTicketReceiptsQuery request, CancellationToken ct)
    {
        // The existence check runs first so an unknown ticket and a ticket with no receipts stay
        // distinguishable; a known ticket with no receipts yields an empty list.
        var ticketExists = await _db.Tickets.AsNoTracking().AnyAsync(t => t.Id == request.TicketId, ct);
        if (!ticketExists) throw new NotFoundException(nameof(Ticket), request.TicketId);
        return await ReceiptQueries.ForTicketAsync(_db, request.TicketId, ct);
    }
}
