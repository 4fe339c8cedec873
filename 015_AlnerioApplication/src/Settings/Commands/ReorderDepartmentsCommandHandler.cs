/*
 * Applies a client-supplied order to the current tenant's departments. Each id's index in
 * OrderedIds becomes that department's sort order, and all changes are saved in one
 * SaveChangesAsync call. Listed ids with no matching department for the tenant are skipped, and
 * unlisted departments keep their order.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

public class ReorderDepartmentsCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    : IRequestHandler<ReorderDepartmentsCommand, Unit>
{
    public async Task<Unit> Handle(ReorderDepartmentsCommand request, CancellationToken ct)
    {
        // For OrderedIds [A, B, C] this yields A→0, B→1, C→2. A duplicate id makes ToDictionary
        // throw before any query runs.
        var idToPosition = request.OrderedIds
            .Select((id, idx) => (id, idx))
            .ToDictionary(x => x.id, x => x.idx);

        var tenantDepartments = await db.Departments
            .Where(d => d.TenantId == tenant.TenantId && request.OrderedIds.Contains(d.Id))
            .ToListAsync(ct);

        foreach (var d in tenantDepartments)
            d.SetSortOrder(idToPosition[d.Id]);

        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
