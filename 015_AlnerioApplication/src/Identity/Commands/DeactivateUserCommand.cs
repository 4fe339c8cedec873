/*
 * Deactivates a user in the current tenant and cuts off its access. The handler rejects
 * self-deactivation, then loads the tenant-scoped profile and marks it inactive. In the catalog
 * store it marks the matching identity inactive and revokes that user's open refresh tokens for
 * this tenant. Only after both stores are saved does it drop cached permissions, forget session
 * liveness and end live sessions.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record DeactivateUserCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "users:deactivate";
}

public class DeactivateUserCommandHandler : IRequestHandler<DeactivateUserCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ICatalogDbContext _catalogDb;
    private readonly ILogger<DeactivateUserCommandHandler> _logger;
    private readonly IPermissionResolver _permissionResolver;
    private readonly ISessionLiveness _sessions;
    private readonly IUserSessionTerminator _liveSessions;

    public DeactivateUserCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ICatalogDbContext catalogDb,
        ILogger<DeactivateUserCommandHandler> logger,
        IPermissionResolver permissionResolver,
        ISessionLiveness sessions,
        IUserSessionTerminator liveSessions)
    {
        _tenant = tenant;
        _db = db;
        _catalogDb = catalogDb;
        _logger = logger;
        _permissionResolver = permissionResolver;
        _sessions = sessions;
        _liveSessions = liveSessions;
    }

    public async Task<Unit> Handle(DeactivateUserCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deactivating user {UserId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // This check runs before any lookup, so callers who target their own id fail even when the
        // profile exists.
        if (request.Id == _tenant.UserId)
            throw new DomainException("CANNOT_DEACTIVATE_SELF", "You cannot deactivate your own account.");

        // Filtering on TenantId as well as Id makes a user from another tenant report as not found
        // instead of being deactivated.
        var profile = await _db.UserProfiles
            .FirstOrDefaultAsync(u => u.Id == request.Id && u.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("User", request.Id);

        // An already inactive profile throws an error; it is not treated as a no-op.
        if (!profile.IsActive)
            throw new DomainException("USER_ALREADY_DEACTIVATED", "User is already deactivated.");

        profile.Deactivate();
        await _db.SaveChangesAsync(ct);

        // If no catalog identity exists, this step is skipped and the profile stays deactivated.
        var identity = await _catalogDb.Users.FirstOrDefaultAsync(u => u.Id == request.Id, ct);
        if (identity is not null)
        {
            identity.IsActive = false;
            identity.ModifiedAt = DateTime.UtcNow;
        }

        // Only this tenant's tokens that are not yet revoked get stamped, so earlier revocation
        // times are kept.
        var tokens = await _catalogDb.RefreshTokens
            .Where(t => t.UserId == request.Id && t.TenantId == _tenant.TenantId && t.RevokedAt == null)
            .ToListAsync(ct);

        foreach (var token in tokens)
            token.RevokedAt = DateTime.UtcNow;

        await _catalogDb.SaveChangesAsync(ct);

        // These calls run only after both saves succeed, so an exception above leaves caches and
        // live sessions untouched.
        _permissionResolver.Invalidate(_tenant.TenantId, request.Id);
        _sessions.ForgetUser(request.Id);

        _liveSessions.EndLiveSessions(_tenant.TenantId, request.Id);

        _logger.LogInformation("User {UserId} deactivated successfully", request.Id);

        return Unit.Value;
    }
}
