/*
 * Renames one of the current tenant's roles and replaces its permissions. The validator checks the
 * command: the id is present, the name is non-empty and at most 100 characters, and every
 * permission is known. The handler loads the role within the current tenant, rejects a name
 * already used by another of its roles, and stores the deduplicated permissions. It then saves and
 * asks the permission resolver to invalidate that tenant.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record UpdateRoleCommand(
    Guid Id,
    string Name,
    List<string> Permissions) : IRequest<RoleDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation, so this value is reachable only through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "roles:manage";
}

public class UpdateRoleCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IPermissionResolver permissionResolver,
    ILogger<UpdateRoleCommandHandler> logger)
    : IRequestHandler<UpdateRoleCommand, RoleDto>
{
    public async Task<RoleDto> Handle(UpdateRoleCommand request, CancellationToken ct)
    {
        logger.LogInformation("Updating role {RoleId} for tenant {TenantId}", request.Id, tenant.TenantId);

        // Matching on tenant too means an id from another tenant gets NotFoundException instead of
        // being loaded.
        var role = await db.Roles
            .FirstOrDefaultAsync(r => r.Id == request.Id && r.TenantId == tenant.TenantId, ct);

        if (role is null)
            throw new NotFoundException(nameof(Role), request.Id);

        // Excluding the role's own id lets a request keep its current name without a conflict.
        var duplicate = await db.Roles
            .AnyAsync(r =>
                r.TenantId == tenant.TenantId &&
                r.Name == request.Name &&
                r.Id != request.Id, ct);

        if (duplicate)
            throw new DomainException("ROLE_NAME_TAKEN", $"A role with the name '{request.Name}' already exists.")
            {
                Details = new { RoleName = request.Name }
            };

        // Duplicates collapse, e.g. ["a", "a", "b"] becomes ["a", "b"].
        var permissions = request.Permissions.Distinct().ToList();

        role.Update(request.Name, permissions);

        await db.SaveChangesAsync(ct);

        // Runs after SaveChangesAsync, so a failed save leaves the resolver untouched.
        permissionResolver.InvalidateTenant(tenant.TenantId);

        logger.LogInformation("Role {RoleId} updated successfully", request.Id);

        return new RoleDto(role.Id, role.Name, role.IsSystemRole, role.IsProtected, role.Permissions);
    }
}

public class UpdateRoleCommandValidator : AbstractValidator<UpdateRoleCommand>
{
    public UpdateRoleCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Role ID is required.");
        RuleFor(x => x.Name).NotEmpty().WithMessage("Role name is required.")
            .MaximumLength(100).WithMessage("Role name must not exceed 100 characters.");
        RuleFor(x => x.Permissions).NotNull().WithMessage("Permissions list is required.")
            .NotEmpty().WithMessage("At least one permission is required.");
        // Each entry is checked against Permission.All, and each unknown entry yields its own
        // PERMISSION_UNKNOWN error.
        RuleForEach(x => x.Permissions)
            .Must(p => Alnerio.Domain.Identity.Entities.Permission.All.Contains(p))
            .WithMessage((_, p) => $"Unknown permission: '{p}'.")
            .WithErrorCode("PERMISSION_UNKNOWN");
    }
}
