using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Everything the admin UI needs to pair terminals: the tenant id, the
/// branch to suggest, the current pairing PIN and the server's LAN addresses.
/// </summary>
public record GetTerminalPairingInfoQuery : IRequest<TerminalPairingInfoDto>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation keeps the permission off the record's public surface; the pipeline
    /// reads it through the interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class GetTerminalPairingInfoQueryHandler : IRequestHandler<GetTerminalPairingInfoQuery, TerminalPairingInfoDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ITerminalPairingPinService _pins;

    public GetTerminalPairingInfoQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ITerminalPairingPinService pins)
    {
        _tenant = tenant;
        _db = db;
        _pins = pins;
    }

    public Task<TerminalPairingInfoDto> Handle(GetTerminalPairingInfoQuery request, CancellationToken ct) =>
        TerminalPairingInfo.BuildAsync(_db, _tenant.TenantId, _pins, ct);
}

/// <summary>Shared pairing-info assembly. Authorization stays with the
/// caller.</summary>
public static class TerminalPairingInfo
{
    /// <summary>
    /// Performs no permission check itself; every caller must authorize before calling, since the
    /// result exposes the live pairing PIN.
    /// </summary>
    public static async Task<TerminalPairingInfoDto> BuildAsync(ITenantDbContext db, Guid tenantId,
        ITerminalPairingPinService pins, CancellationToken ct)
    {
        // May rotate the PIN as a side effect, so simply viewing pairing info can invalidate a
        // previously shown PIN.
        var pin = pins.GetOrRotate(tenantId);
        var pausedSeconds = pins.TenantPausedSeconds(tenantId);

        // Default branch first, then the oldest active branch.
        var branchId = await db.Branches
            .Where(b => b.TenantId == tenantId && b.IsActive)
            .OrderByDescending(b => b.IsDefault).ThenBy(b => b.CreatedAt)
            .Select(b => b.Id)
            .FirstOrDefaultAsync(ct);

        // Paused is derived rather than stored: for example 30 paused seconds gives true and 30,
        // while 0 gives false and 0.
        return new TerminalPairingInfoDto(tenantId, branchId, pin.Pin, pin.ValidSeconds,
            pausedSeconds > 0, pausedSeconds, pins.PausedClientCount(tenantId),
            ServerLanAddresses.Current());
    }
}
