/*
 * Lists the category and product routings held by other active stations in the same branch as the
 * requested station, all within the current tenant. The station's branch is looked up first, and
 * an unknown station or one in another tenant raises NotFoundException. Two untracked queries are
 * then composed and joined, so the database runs them as one query when the list is materialised.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.KDS.Queries;

public class ListRoutedElsewhereQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<ListRoutedElsewhereQuery, List<KdsRoutedElsewhereDto>>
{
    /// <summary>
    /// Casting to Guid? makes a missing station come back as null rather than Guid.Empty, which
    /// triggers the throw.
    /// </summary>
    public async Task<List<KdsRoutedElsewhereDto>> Handle(ListRoutedElsewhereQuery request, CancellationToken ct)
    {
        // Resolve the current station's BranchId — we only surface sibling stations
        // at the SAME branch (cross-branch isn't a thing for routing).
        var branchId = await db.KdsStations.AsNoTracking()
            .Where(s => s.Id == request.StationId && s.TenantId == tenant.TenantId)
            .Select(s => (Guid?)s.BranchId)
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(KdsStation), request.StationId);

        // This leaves out only the requested station's own routings. Branch and active filtering
        // come from the join below.
        var otherRoutings = db.KdsStationRoutings.AsNoTracking()
            .Where(r => r.TenantId == tenant.TenantId && r.StationId != request.StationId);

        var siblingStations = db.KdsStations.AsNoTracking()
            .Where(s => s.TenantId == tenant.TenantId && s.BranchId == branchId && s.IsActive);

        // The inner join keeps a routing only if its station is an active sibling in the same
        // branch. A category routed to two siblings produces two rows.
        return await otherRoutings
            .Join(siblingStations,
                r => r.StationId,
                s => s.Id,
                (r, s) => new KdsRoutedElsewhereDto(
                    r.CategoryId,
                    r.ProductId,
                    s.Id,
                    s.Name,
                    s.NameAr))
            .ToListAsync(ct);
    }
}
