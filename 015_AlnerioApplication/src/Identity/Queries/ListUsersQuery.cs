/*
 * Returns the current tenant's user profiles as UserDetailDto, sorted by full name with Id
 * breaking ties. The profile ids drive bulk fetches of emails from the catalog and of department
 * assignments. Branch and role names come from tenant-wide lookups, so mapping each user is only
 * dictionary reads. The query requires the users:manage permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

public record ListUsersQuery() : IRequest<List<UserDetailDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "users:manage";
}

public class ListUsersQueryHandler : IRequestHandler<ListUsersQuery, List<UserDetailDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ICatalogDbContext _catalogDb;

    public ListUsersQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ICatalogDbContext catalogDb)
    {
        _tenant = tenant;
        _db = db;
        _catalogDb = catalogDb;
    }

    public async Task<List<UserDetailDto>> Handle(ListUsersQuery request, CancellationToken ct)
    {
        var users = await _db.UserProfiles.AsNoTracking()
            .Where(u => u.TenantId == _tenant.TenantId)
            .OrderBy(u => u.FullName)
            .ThenBy(u => u.Id)
            .ToListAsync(ct);
        // This id list feeds both the catalog email query and the department load. If the tenant
        // has no profiles, the list is empty and the email query matches nothing.
        var ids = users.Select(u => u.Id).ToList();

        // Emails live on the catalog identities; branch and role names, and departments, are
        // looked up once for the whole list.
        var emails = await _catalogDb.Users.AsNoTracking()
            .Where(u => ids.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Email, ct);
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.TenantId == _tenant.TenantId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var roles = await _db.Roles.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);
        var departments = await UserDepartmentAssignment.LoadManyAsync(_db, _tenant.TenantId, ids, ct);

        // Missing data falls back to a default. A profile without a catalog email gets an empty
        // string, a branch or role id absent from its lookup gets a null name, and a user with no
        // department entry gets an empty list.
        return users.Select(u => new UserDetailDto(
            u.Id, emails.GetValueOrDefault(u.Id) ?? string.Empty, u.FullName, u.IsActive,
            u.BranchId, u.BranchId is { } b ? branches.GetValueOrDefault(b) : null,
            u.RoleId, u.RoleId is { } r ? roles.GetValueOrDefault(r) : null,
            u.Permissions, u.StartupScreen, u.CreatedAt, u.ModifiedAt,
            departments.GetValueOrDefault(u.Id) ?? new List<AssignedDepartmentDto>())).ToList();
    }
}
