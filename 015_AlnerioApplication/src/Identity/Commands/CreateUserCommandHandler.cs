using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Creates the login identity and tenant membership in the catalog store first, then the tenant
/// profile; both rows share one client-assigned id, and a failed profile save triggers removal of
/// the login and membership.
/// </summary>
public class CreateUserCommandHandler : IRequestHandler<CreateUserCommand, UserDetailDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ICatalogDbContext _catalogDb;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IPermissionResolver _permissionResolver;
    private readonly IResourceCaps _caps;
    private readonly ILogger<CreateUserCommandHandler> _logger;

    public CreateUserCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ICatalogDbContext catalogDb,
        IPasswordHasher passwordHasher,
        IPermissionResolver permissionResolver,
        IResourceCaps caps,
        ILogger<CreateUserCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _catalogDb = catalogDb;
        _passwordHasher = passwordHasher;
        _permissionResolver = permissionResolver;
        _caps = caps;
        _logger = logger;
    }

    public async Task<UserDetailDto> Handle(CreateUserCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating user {Email} for tenant {TenantId}", request.Email, _tenant.TenantId);

        // Enforce the per-tenant user-count cap.
        await ResourceCapGuard.EnsureUserSlotAsync(_caps, _db, _tenant.TenantId, ct);

        var normalizedEmail = request.Email.Trim().ToLowerInvariant();

        // The check spans the whole catalog, not just this tenant, because login emails are
        // global.
        var emailExists = await _catalogDb.Users.AnyAsync(u => u.Email == normalizedEmail, ct);
        if (emailExists)
        {
            throw new DomainException("EMAIL_TAKEN", "A user with this email already exists.");
        }

        string? branchName = null;
        if (request.BranchId.HasValue)
        {
            // Filtering by tenant as well as id makes another tenant's branch report as not found
            // instead of being linked.
            var branch = await _db.Branches.FirstOrDefaultAsync(
                b => b.Id == request.BranchId.Value && b.TenantId == _tenant.TenantId, ct);
            if (branch is null)
            {
                throw new NotFoundException("Branch", request.BranchId.Value);
            }
            branchName = branch.Name;
        }

        // Duplicates are dropped so the stored list and the DTO each hold every permission once.
        var permissions = request.Permissions.Distinct().ToList();

        string? roleName = null;
        var effectivePermissions = permissions;
        if (request.RoleId.HasValue)
        {
            var role = await _db.Roles.FirstOrDefaultAsync(
                r => r.Id == request.RoleId.Value && r.TenantId == _tenant.TenantId, ct);
            if (role is null)
            {
                throw new NotFoundException(nameof(Role), request.RoleId.Value);
            }
            roleName = role.Name;
            // A role replaces the requested permissions only for this effective set; the profile
            // and the returned DTO still carry the request's own de-duplicated list.
            effectivePermissions = role.Permissions.ToList();
        }

        // Normalized against the role's permissions when a role is given, not the request's own
        // list, so the startup screen matches what the user can reach.
        var startupScreen = StartupScreenAssignment.Normalize(request.StartupScreen, effectivePermissions);

        // Resolve + authorize any departments the caller wants the new user in BEFORE
        // writing anything — all-or-nothing, and nothing is orphaned on a bad id.
        var departmentIds = request.DepartmentIds ?? new List<Guid>();
        if (departmentIds.Count > 0)
        {
            await UserDepartmentAssignment.EnsureKnownAsync(_db, _tenant.TenantId, departmentIds, ct);
        }

        var hash = _passwordHasher.Hash(request.Password);
        // Take the client id up-front so the login row and the tenant-projection row
        // are born with the SAME Guid (login row PK is assigned here rather than
        // DB-generated).
        var clientId = Guid.NewGuid();
        var now = DateTime.UtcNow;

        // Central login identity — globally unique email, no TenantId. The Guid is
        // assigned here (not DB-generated) because the tenant-projection row must carry
        // the SAME id, so the orphan cleanup can find the login row by id.
        var loginIdentity = new UserIdentity
        {
            Id = clientId,
            Email = normalizedEmail,
            FullName = request.FullName,
            PasswordHash = hash,
            IsActive = true,
            CreatedAt = now,
        };
        _catalogDb.Users.Add(loginIdentity);

        // Tenant membership row links this tenant to that login identity. Every new
        // tenant-created user is a Member. TenantId is set explicitly.
        _catalogDb.TenantUsers.Add(new TenantUser
        {
            TenantId = _tenant.TenantId,
            UserId = clientId,
            Role = TenantUserRole.Member,
            CreatedAt = now,
        });

        await _catalogDb.SaveChangesAsync(ct); // login identity + membership

        // The tenant-projection save is not atomic with the login save above. If it
        // fails, remove the now-orphaned login + membership immediately, then rethrow —
        // never leave an orphan.
        try
        {
            var profile = UserProfile.Create(
                tenantId: _tenant.TenantId,
                fullName: request.FullName,
                branchId: request.BranchId,
                permissions: permissions,
                createdBy: _tenant.UserId.ToString(),
                id: clientId,
                startupScreen: startupScreen);

            // The tenant-projection row (same client id), its role (when assigned),
            // and its department memberships.
            if (request.RoleId.HasValue)
            {
                profile.AssignRole(request.RoleId.Value);
            }
            _db.UserProfiles.Add(profile);

            if (departmentIds.Count > 0)
            {
                await UserDepartmentAssignment.ReplaceAsync(_db, _tenant.TenantId, profile.Id, departmentIds, ct);
            }

            await _db.SaveChangesAsync(ct); // tenant-projection data
        }
        catch (Exception)
        {
            // Cleanup runs without the request's cancellation token, so a cancelled request still
            // attempts removal; the original exception is then rethrown unchanged.
            await OrphanSignInCleanup.TryRemoveNowAsync(_catalogDb, _db, _tenant.TenantId, clientId, _logger);
            throw;
        }

        // Cached permissions for this id are invalidated only after both saves succeed, so a
        // failed create leaves the cache untouched.
        _permissionResolver.Invalidate(_tenant.TenantId, clientId);

        _logger.LogInformation("User {UserId} created successfully for tenant {TenantId}", clientId, _tenant.TenantId);

        // Read back after saving so the response reflects the memberships actually stored.
        var assignedDepartments = await UserDepartmentAssignment.LoadAsync(
            _db, _tenant.TenantId, clientId, ct);

        return new UserDetailDto(
            Id: clientId,
            Email: normalizedEmail,
            FullName: request.FullName,
            IsActive: true,
            BranchId: request.BranchId,
            BranchName: branchName,
            RoleId: request.RoleId,
            RoleName: roleName,
            Permissions: permissions,
            StartupScreen: startupScreen,
            CreatedAt: now,
            ModifiedAt: null,
            Departments: assignedDepartments);
    }
}
