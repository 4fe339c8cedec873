/*
 * Builds a read-only snapshot of the current tenant's state before a staged update is applied. It
 * lists open shifts with their branch names, counts tickets in New, Open or Locked state, and
 * lists active terminals seen recently. It adds staged-update and executor status from the update
 * center. Each database query filters by tenant ID and runs without tracking.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Updates.Queries;

public sealed class GetApplyPreflightQueryHandler : IRequestHandler<GetApplyPreflightQuery, ApplyPreflightDto>
{
    private readonly IUpdateCenter _center;
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetApplyPreflightQueryHandler(IUpdateCenter center, ICurrentTenantService tenant, ITenantDbContext db)
    {
        _center = center;
        _tenant = tenant;
        _db = db;
    }

    public async Task<ApplyPreflightDto> Handle(GetApplyPreflightQuery request, CancellationToken ct)
    {
        var tenantId = _tenant.TenantId;
        // Captured once, so the presence cutoff and the returned timestamp share the same instant.
        var now = DateTime.UtcNow;

        // Caixas abertos do tenant, enriquecidos com o nome da unidade.
        var openShifts = await _db.Shifts.AsNoTracking()
            .Join(_db.Branches.AsNoTracking(),
                  s => s.BranchId,
                  b => b.Id,
                  (s, b) => new { s, b })
            .Where(x => x.s.TenantId == tenantId && x.s.Status == "Open")
            .OrderBy(x => x.s.OpenedAt)
            .Select(x => new OpenShiftDto(x.s.Id, x.b.Name, x.s.OpenedAt))
            .ToListAsync(ct);

        // A count is enough here, so no ticket rows are loaded.
        var unsettleableTickets = await _db.Tickets.AsNoTracking()
            .CountAsync(t => t.TenantId == tenantId
                          && (t.State == "New" || t.State == "Open" || t.State == "Locked"), ct);

        // Terminais vistos recentemente, com a versão declarada por cada um.
        var since = now - TerminalPresence.OnlineWindow;
        // For example, with a two-minute window at 12:00, a terminal last seen at 11:58:30 is
        // listed and one seen at 11:57 is not.
        var recentTerminals = await _db.Terminals.AsNoTracking()
            .Where(t => t.TenantId == tenantId
                        && t.IsActive
                        && t.LastSeenAt != null
                        && t.LastSeenAt >= since)
            .OrderBy(t => t.Name)
            .Select(t => new RecentTerminalDto(t.Id, t.Name, t.AppVersion, t.LastSeenAt))
            .ToListAsync(ct);

        return new ApplyPreflightDto(
            _center.Staged(),
            openShifts,
            unsettleableTickets,
            recentTerminals,
            _center.ExecutorRunning(),
            now);
    }
}
