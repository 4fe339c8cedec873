/*
 * Deletes a role within the current tenant. It loads the role, rejects it if protected or if any
 * user profile still holds it, then removes it and saves. Both queries filter on the current
 * tenant id, so a role id from another tenant behaves like a missing one. After saving, the
 * permission resolver is told to invalidate that tenant.
 */
using System.Linq.Expressions;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public class DeleteRoleCommandHandler : IRequestHandler<DeleteRoleCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPermissionResolver _permissionResolver;
    private readonly ILogger<DeleteRoleCommandHandler> _logger;

    public DeleteRoleCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IPermissionResolver permissionResolver,
        ILogger<DeleteRoleCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _permissionResolver = permissionResolver;
        _logger = logger;
    }

    public async Task Handle(DeleteRoleCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting role {RoleId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Matching on id and tenant together means another tenant's role id yields
        // NotFoundException, the same as an unknown id.
        var role = await _db.Roles
            .FirstOrDefaultAsync(r => r.Id == request.Id && r.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Role), request.Id);

        if (role.IsProtected)
            throw new DomainException("SYSTEM_ROLE_IMMUTABLE", "Cannot delete the Admin role.");

        // This check fails the deletion while any profile in this tenant still references the
        // role, so no user is left with a removed role.
        var inUse = await _db.UserProfiles
            .AnyAsync(u => u.RoleId == request.Id && u.TenantId == _tenant.TenantId, ct);

        if (inUse)
            throw new DomainException(
                "ROLE_IN_USE",
                "Cannot delete a role that is assigned to users. Remove the role from all users first.");

        _db.Roles.Remove(role);
        await _db.SaveChangesAsync(ct);

        // This call runs only after a successful save; if SaveChangesAsync throws, the tenant is
        // not invalidated.
        _permissionResolver.InvalidateTenant(_tenant.TenantId);

        _logger.LogInformation("Role {RoleId} deleted successfully", request.Id);
    }
}
