/*
 * Lists the current tenant's active terminals with app version, last-seen time and an online flag,
 * most recently seen first. Terminals never seen are ordered by their creation time instead.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Updates.Queries;

public sealed class GetTerminalVersionsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
    TimeProvider clock) : IRequestHandler<GetTerminalVersionsQuery, List<TerminalVersionDto>>
{
    public async Task<List<TerminalVersionDto>> Handle(GetTerminalVersionsQuery request,
        CancellationToken ct)
    {
        // Online cutoff. With a five-minute window at 12:00, a terminal last seen at 11:56 is
        // online and one seen at 11:54 is not.
        var since = clock.GetUtcNow().UtcDateTime - TerminalPresence.OnlineWindow;
        var rows = await db.Terminals.AsNoTracking()
            .Where(t => t.TenantId == tenant.TenantId && t.IsActive)
            .OrderByDescending(t => t.LastSeenAt ?? t.CreatedAt)
            .ToListAsync(ct);
        return rows.Select(t => new TerminalVersionDto(
                t.Id, t.Name, t.AppVersion,
                t.LastSeenAt is not null && t.LastSeenAt.Value >= since, t.LastSeenAt))
            .ToList();
    }
}
