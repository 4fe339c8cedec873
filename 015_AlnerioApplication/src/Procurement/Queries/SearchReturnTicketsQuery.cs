using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Application.Sales.ReturnTickets;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Procurement.Queries;

/// <summary>
/// Searches the tickets a customer return can be made against: closed tickets of the tenant,
/// by display number, sold serial number and creation date.
/// </summary>
public record SearchReturnTicketsQuery(
    string? DisplayNumber = null,
    string? SerialNumber = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Limit = SearchReturnTicketsQuery.DefaultLimit) : IRequest<ReturnTicketSearchResultDto>, IRequirePermission
{
    public const int DefaultLimit = 20;
    public const int MaxLimit = 100;

    /// <summary>
    /// The handler runs only for callers holding this permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "returns:create";
}

public class SearchReturnTicketsQueryHandler
    : IRequestHandler<SearchReturnTicketsQuery, ReturnTicketSearchResultDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public SearchReturnTicketsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<ReturnTicketSearchResultDto> Handle(SearchReturnTicketsQuery request, CancellationToken ct)
    {
        // Out-of-range limits are clamped, not rejected. For example, 0 becomes 1 and 500 becomes
        // 100.
        var limit = Math.Clamp(request.Limit, 1, SearchReturnTicketsQuery.MaxLimit);

        // Results are always scoped to the current tenant, and only tickets in a state that can
        // take a return are candidates.
        var query = _db.Tickets.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId && ReturnTicketEligibility.States.Contains(t.State));

        var displayNumber = Normalize(request.DisplayNumber);
        if (displayNumber is not null)
            query = query.Where(t => t.DisplayNumber == displayNumber);

        // A serial number finds the ticket whose sale issued that serial.
        var serialNumber = Normalize(request.SerialNumber);
        if (serialNumber is not null)
        {
            var soldOn = from s in _db.SerialNumbers
                         join m in _db.StockMovements on s.IssuedMovementId equals m.Id
                         where s.TenantId == _tenant.TenantId && s.SerialNumber == serialNumber
                               && m.ReferenceType == "Ticket" && m.ReferenceId != null
                         select m.ReferenceId!.Value;
            query = query.Where(t => soldOn.Contains(t.Id));
        }

        // Both date bounds are inclusive. A ToDate given as midnight excludes tickets created
        // later that same day.
        if (request.FromDate is { } from)
            query = query.Where(t => t.CreatedAt >= from);
        if (request.ToDate is { } to)
            query = query.Where(t => t.CreatedAt <= to);

        // Ordering happens before Take, so the newest matches are the ones kept; one extra row
        // tells whether more exist.
        var candidates = await query
            .OrderByDescending(t => t.CreatedAt)
            .Take(limit + 1)
            .Select(t => new ReturnTicketCandidateDto(
                t.Id, t.DisplayNumber, t.TicketNumber, t.CreatedAt, t.ClosedAt, t.GrandTotal, t.State))
            .ToListAsync(ct);

        var hasMore = candidates.Count > limit;
        if (hasMore) candidates.RemoveAt(candidates.Count - 1);
        return new ReturnTicketSearchResultDto(candidates, hasMore);
    }

    /// <summary>
    /// Blank or whitespace-only filters count as absent, so "  " does not restrict by number. Other
    /// values are trimmed before they are compared for an exact match.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
