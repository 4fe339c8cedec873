/*
 * Answers the role-list request by loading the current tenant's roles without change tracking and
 * mapping each one to a RoleDto. System roles are listed before custom ones, and each group is
 * ordered by name.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Queries;

public class ListRolesQueryHandler : IRequestHandler<ListRolesQuery, List<RoleDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListRolesQueryHandler> _logger;

    public ListRolesQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ListRolesQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<RoleDto>> Handle(ListRolesQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing roles for tenant {TenantId}", _tenant.TenantId);
        var roles = await _db.Roles.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId)
            .OrderByDescending(r => r.IsSystemRole)
            .ThenBy(r => r.Name)
            .ToListAsync(ct);

        // Mapping happens in memory after ToListAsync, so whole role entities are loaded. Unlike
        // the branch list, this query caps no rows.
        return roles.Select(r => new RoleDto(r.Id, r.Name, r.IsSystemRole, r.IsProtected, r.Permissions)).ToList();
    }
}
