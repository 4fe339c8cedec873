/*
 * Loads the current tenant's departments, keeping only active ones unless IncludeInactive is set,
 * sorted by SortOrder and then English name. The sorted rows and the tenant id then go to
 * DepartmentProjection, which builds the returned DTOs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Queries;

public record ListDepartmentsQuery(bool IncludeInactive = false)
    : IRequest<List<DepartmentDto>>,
      IRequireAnyPermission
{
    /// <summary>
    /// The single required permission reported through the base interface; it is also the first
    /// entry of the any-of list below.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";

    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        ["settings:ticket_types_manage", "branches:manage"];
}

public class ListDepartmentsQueryHandler : IRequestHandler<ListDepartmentsQuery, List<DepartmentDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListDepartmentsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<List<DepartmentDto>> Handle(ListDepartmentsQuery request, CancellationToken ct)
    {
        var query = _db.Departments.AsNoTracking().Where(d => d.TenantId == _tenant.TenantId);
        if (!request.IncludeInactive)
        {
            query = query.Where(d => d.IsActive);
        }

        // Ties on SortOrder fall back to NameEn, so two departments both at SortOrder 1 come out
        // alphabetically by English name.
        var entities = await query.OrderBy(d => d.SortOrder).ThenBy(d => d.NameEn).ToListAsync(ct);
        // The projection gets rows that are already filtered and sorted, so it does not need to
        // reapply the tenant or active rules.
        return await DepartmentProjection.ProjectAsync(_db, _tenant.TenantId, entities, ct);
    }
}
