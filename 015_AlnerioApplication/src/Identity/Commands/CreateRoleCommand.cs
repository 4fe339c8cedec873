/*
 * Creates a role in the current tenant and returns it as a RoleDto. The name is checked against
 * that tenant's existing roles, the permission list is deduplicated, and the role is saved before
 * its values are copied into the result. The command declares "roles:manage" as its required
 * permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record CreateRoleCommand(
    string Name,
    List<string> Permissions) : IRequest<RoleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "roles:manage";
}

public class CreateRoleCommandHandler : IRequestHandler<CreateRoleCommand, RoleDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateRoleCommandHandler> _logger;

    public CreateRoleCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateRoleCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<RoleDto> Handle(CreateRoleCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating role {Name} for tenant {TenantId}", request.Name, _tenant.TenantId);

        // Only roles of the current tenant are checked, so the same name in another tenant does
        // not conflict.
        var nameExists = await _db.Roles
            .AnyAsync(r => r.TenantId == _tenant.TenantId && r.Name == request.Name, ct);

        // A taken name throws before anything is added, so nothing is saved for a duplicate
        // request.
        if (nameExists)
            throw new Alnerio.Domain.Common.DomainException(
                "ROLE_NAME_TAKEN",
                $"A role with the name '{request.Name}' already exists.")
            {
                Details = new { roleName = request.Name }
            };

        // Repeated entries collapse, so ["a", "a", "b"] becomes ["a", "b"]; a null list throws
        // here.
        var distinctPermissions = request.Permissions.Distinct().ToList();
        var role = Role.Create(_tenant.TenantId, request.Name, distinctPermissions);

        _db.Roles.Add(role);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Role {RoleId} created successfully for tenant {TenantId}", role.Id, _tenant.TenantId);

        return new RoleDto(
            role.Id,
            role.Name,
            role.IsSystemRole,
            role.IsProtected,
            role.Permissions);
    }
}
