/*
 * Reactivates a user of the current tenant in two stores: first the tenant's user profile, then
 * the catalog identity. Each store is saved on its own, profile first, so a failing catalog save
 * leaves the profile already active. Records that are already active are not changed again. Cached
 * permissions for the user are invalidated afterwards.
 */
using Alnerio.Application.Common;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public class ActivateUserCommandHandler : IRequestHandler<ActivateUserCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ICatalogDbContext _catalogDb;
    private readonly IResourceCaps _caps;
    private readonly ILogger<ActivateUserCommandHandler> _logger;

    private readonly IPermissionResolver _permissionResolver;

    public ActivateUserCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ICatalogDbContext catalogDb, IResourceCaps caps, ILogger<ActivateUserCommandHandler> logger, IPermissionResolver permissionResolver)
    {
        _tenant = tenant;
        _db = db;
        _catalogDb = catalogDb;
        _caps = caps;
        _logger = logger;
        _permissionResolver = permissionResolver;
    }

    public async Task<Unit> Handle(ActivateUserCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Activating user {UserId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // ── Step 1: Reactivate UserProfile ──────────────────────────────
        var profile = await _db.UserProfiles
            .FirstOrDefaultAsync(u => u.Id == request.Id && u.TenantId == _tenant.TenantId, ct);

        // The query also filters on the current tenant, so a user of another tenant is reported as
        // not found before anything is changed.
        if (profile == null)
            throw new NotFoundException("User", request.Id);

        if (!profile.IsActive)
        {
            // The slot check runs only for an inactive profile, and before it is changed or saved.
            await ResourceCapGuard.EnsureUserSlotAsync(_caps, _db, _tenant.TenantId, ct);

            profile.Activate();
            await _db.SaveChangesAsync(ct);
        }

        // ── Step 2: Reactivate UserIdentity in catalog ──────────────────
        // Re-enables the catalog identity so the activated user can log in
        // again. LockoutEnd is deliberately left untouched: an active
        // failed-attempt lockout stays in force.
        var identity = await _catalogDb.Users.FirstOrDefaultAsync(u => u.Id == request.Id, ct);

        // A missing catalog identity is skipped rather than treated as an error, and the profile
        // keeps its new active state.
        if (identity != null && !identity.IsActive)
        {
            identity.IsActive = true;
            identity.ModifiedAt = DateTime.UtcNow;
            await _catalogDb.SaveChangesAsync(ct);
        }

        // This runs on every call that gets this far, even when both records were already active.
        _permissionResolver.Invalidate(_tenant.TenantId, request.Id);

        _logger.LogInformation("User {UserId} activated successfully", request.Id);
        return Unit.Value;
    }
}
