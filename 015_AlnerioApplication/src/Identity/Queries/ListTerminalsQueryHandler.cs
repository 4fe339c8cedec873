/*
 * Lists every terminal of the current tenant as a TerminalDto, with the most recent activity
 * first, and adds two live status flags. Online compares the stored last-seen time with a cutoff
 * taken once per call. HostConnected asks the device host registry, scoped to the current tenant,
 * whether a host is registered under the terminal's derived host id. Reads are untracked and
 * nothing is written.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

// ListTerminalsQuery: declared once, in ListTerminalsQuery.cs (settings:manage, like the other terminal requests).

public class ListTerminalsQueryHandler : IRequestHandler<ListTerminalsQuery, List<TerminalDto>>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly IDeviceHostRegistry hosts;

    public ListTerminalsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, IDeviceHostRegistry hosts)
    {
        this.tenant = tenant;
        this.db = db;
        this.hosts = hosts;
    }

    public async Task<List<TerminalDto>> Handle(ListTerminalsQuery request, CancellationToken ct)
    {
        // The cutoff is computed once, so every terminal is judged against the same instant. A
        // terminal whose LastSeenAt is null is never online.
        var since = DateTime.UtcNow - TerminalPresence.OnlineWindow;

        // Terminals that have never been seen sort by their creation time instead.
        var terminals = await db.Terminals.AsNoTracking()
            .Where(t => t.TenantId == tenant.TenantId)
            .OrderByDescending(t => t.LastSeenAt ?? t.CreatedAt)
            .ToListAsync(ct);

        // HostConnected is true only when the registry returns a host for this terminal's host id
        // within the current tenant.
        return terminals.Select(t => new TerminalDto(
            t.Id, t.TenantId, t.BranchId, t.Name, t.BoundPrinterId, t.CreatedAt, t.LastSeenAt, t.IsActive,
            t.AppVersion,
            Online: t.LastSeenAt is { } ls && ls >= since,
            HostConnected: hosts.GetForTenant(DeviceHostIds.ForTerminal(t.Id), tenant.TenantId) is not null,
            t.HasDrawer,
            t.DrawerTerminalId,
            t.Kind,
            t.ForceFullscreen)).ToList();
    }
}
