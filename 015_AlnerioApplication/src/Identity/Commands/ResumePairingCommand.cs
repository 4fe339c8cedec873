namespace Alnerio.Application.Identity.Commands;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.Identity.Services;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

public record ResumePairingCommand : IRequest<TerminalPairingInfoDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Requires settings:manage, so no anonymous caller can lift a pause.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>
/// Lifts the (tenant-wide) pairing pause. Deliberately permission-gated, not anonymous,
/// across ALL surfaces -- pause/resume is a centralized Admin-settings decision
/// available at the Admin Gateway only (Admin-equivalent). A Terminal keeps its stable
/// credentials either way: it backgrounds silently while paused and reattaches on its
/// own when pairing resumes, so this only restores availability for *new* bindings.
/// The handler reads the caller from CURRENT tenant context, so a pause/resume lifts
/// only the caller's OWN company -- never any other tenant's.
/// </summary>
public class ResumePairingCommandHandler
    : IRequestHandler<ResumePairingCommand, TerminalPairingInfoDto>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly ITerminalPairingPinService pins;
    private readonly ILogger<ResumePairingCommandHandler> logger;

    public ResumePairingCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ITerminalPairingPinService pins,
        ILogger<ResumePairingCommandHandler> logger)
    {
        this.tenant = tenant;
        this.db = db;
        this.pins = pins;
        this.logger = logger;
    }

    public async Task<TerminalPairingInfoDto> Handle(
        ResumePairingCommand request, CancellationToken ct)
    {
        // The tenant id comes from the current context, never the request, so only the caller's
        // own company is resumed.
        this.pins.Resume(this.tenant.TenantId);

        // Logged as a warning so re-opening pairing stands out in the log along with who did it.
        this.logger.LogWarning(
            "Pairing pause lifted for tenant {TenantId} by user {UserId}",
            this.tenant.TenantId, this.tenant.UserId);

        // Returns the refreshed pairing info so the caller sees the resumed state without a second
        // request.
        return await TerminalPairingInfo.BuildAsync(
            this.db, this.tenant.TenantId, this.pins, ct);
    }
}
