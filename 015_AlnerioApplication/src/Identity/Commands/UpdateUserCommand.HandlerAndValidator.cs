/*
 * Updates a user profile within the current tenant and returns the refreshed details. The handler
 * first loads the user, the branch and the role, each filtered by the current tenant ID; a missing
 * one raises NotFoundException before anything changes. It then applies the edits and saves the
 * tenant context, drops the user's cached permissions, and copies the full name to the catalog
 * user record. The validator checks the command's ID, name, permission names and startup screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public class UpdateUserCommandHandler : IRequestHandler<UpdateUserCommand, UserDetailDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ICatalogDbContext _catalogDb;
    private readonly IPermissionResolver _permissionResolver;
    private readonly ILogger<UpdateUserCommandHandler> _logger;

    public UpdateUserCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ICatalogDbContext catalogDb,
        IPermissionResolver permissionResolver,
        ILogger<UpdateUserCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _catalogDb = catalogDb;
        _permissionResolver = permissionResolver;
        _logger = logger;
    }

    public async Task<UserDetailDto> Handle(UpdateUserCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating user {UserId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Filtering by TenantId means a user ID from another tenant is reported as not found.
        var user = await _db.UserProfiles.FirstOrDefaultAsync(u => u.Id == request.Id && u.TenantId == _tenant.TenantId, ct);
        if (user is null) throw new NotFoundException("User", request.Id);

        string? branchName = null;
        if (request.BranchId.HasValue)
        {
            var branch = await _db.Branches.FirstOrDefaultAsync(b => b.Id == request.BranchId.Value && b.TenantId == _tenant.TenantId, ct);
            if (branch is null) throw new NotFoundException("Branch", request.BranchId.Value);
            branchName = branch.Name;
        }

        // Duplicate permission names are collapsed, so ["A","A","B"] is stored as ["A","B"].
        var permissions = request.Permissions.Distinct().ToList();

        string? roleName = null;
        var effectivePermissions = permissions;
        if (request.RoleId.HasValue)
        {
            var role = await _db.Roles.FirstOrDefaultAsync(r => r.Id == request.RoleId.Value && r.TenantId == _tenant.TenantId, ct);
            if (role is null) throw new NotFoundException("Role", request.RoleId.Value);
            roleName = role.Name;
            // With a role, the role's permissions replace the direct list only for the
            // startup-screen check; the deduplicated direct list is still what gets stored.
            effectivePermissions = role.Permissions.ToList();
            user.AssignRole(request.RoleId.Value);
        }
        else
        {
            // A command without RoleId removes any existing role rather than leaving it unchanged.
            user.ClearRole();
        }

        // The startup screen is checked against the permissions the user effectively holds.
        var startupScreen = StartupScreenAssignment.Normalize(request.StartupScreen, effectivePermissions);

        user.Update(request.FullName, request.BranchId, permissions, startupScreen);

        // Reconcile department assignments when the payload
        // carries the optional collection (preserves the existing contract: omit
        // → unchanged).
        if (request.DepartmentIdsProvided)
        {
            // A null collection sent with the flag set becomes an empty list, which replaces the
            // user's departments with none.
            await UserDepartmentAssignment.ReplaceAsync(
                _db, _tenant.TenantId, user.Id, request.DepartmentIds ?? new List<Guid>(), ct);
        }

        await _db.SaveChangesAsync(ct);
        // Invalidation follows the save, so the next permission lookup reads the stored state.
        _permissionResolver.Invalidate(_tenant.TenantId, request.Id);

        // Identity.UserIdentity lives in the catalog DbContext. Mirror the FullName update there.
        var identity = await _catalogDb.Users.FirstOrDefaultAsync(u => u.Id == request.Id, ct);
        if (identity is not null)
        {
            identity.FullName = request.FullName;
            await _catalogDb.SaveChangesAsync(ct);
        }

        // With no catalog record the returned email is an empty string.
        var email = identity?.Email ?? string.Empty;

        _logger.LogInformation("User {UserId} updated successfully", request.Id);
        var departments = await UserDepartmentAssignment.LoadAsync(
            _db, _tenant.TenantId, user.Id, ct);
        // The DTO carries the direct permission list, not the role's, and the current UTC time as
        // its last value.
        return new UserDetailDto(user.Id, email, user.FullName, user.IsActive, user.BranchId, branchName, user.RoleId, roleName, permissions, user.StartupScreen, user.CreatedAt, DateTime.UtcNow, departments);
    }
}

public class UpdateUserCommandValidator : AbstractValidator<UpdateUserCommand>
{
    public UpdateUserCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("User ID is required.");
        RuleFor(x => x.FullName).NotEmpty().WithMessage("Full name is required.").MaximumLength(200).WithMessage("Full name must not exceed 200 characters.");
        RuleFor(x => x.Permissions).NotNull().WithMessage("Permissions list is required.");
        // Each permission name must appear in Permission.All; an unknown one fails with code
        // PERMISSION_UNKNOWN.
        RuleForEach(x => x.Permissions)
            .Must(p => Permission.All.Contains(p))
            .WithMessage((_, p) => $"Unknown permission: '{p}'.")
            .WithErrorCode("PERMISSION_UNKNOWN");
        // A null, empty or whitespace startup screen passes; any other value must be found by
        // StartupScreen.Find.
        RuleFor(x => x.StartupScreen)
            .Must(s => string.IsNullOrWhiteSpace(s) || StartupScreen.Find(s!) != null)
            .WithMessage(x => $"Unknown startup screen: '{x.StartupScreen}'.")
            .WithErrorCode("STARTUP_SCREEN_UNKNOWN");
    }
}
