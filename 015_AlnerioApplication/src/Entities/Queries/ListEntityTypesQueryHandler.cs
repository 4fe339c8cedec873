/*
 * Lists the current tenant's entity types as DTOs that each carry the type's instance count. Two
 * no-tracking queries run, both filtered by tenant id: one loads the types, the other groups
 * instances by type id into a dictionary. The two results are joined in memory, and a type without
 * instances gets a count of zero.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Queries;

public class ListEntityTypesQueryHandler : IRequestHandler<ListEntityTypesQuery, List<EntityTypeDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListEntityTypesQueryHandler> _logger;

    public ListEntityTypesQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListEntityTypesQueryHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<List<EntityTypeDto>> Handle(ListEntityTypesQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing entity types");
        // Ordering by Arabic name comes before the cap, so the 1000 kept are the first 1000 by
        // that name.
        var types = await _db.EntityTypes.AsNoTracking()
            .Where(e => e.TenantId == _tenant.TenantId)
            .OrderBy(e => e.NameAr)
            .Take(1000)
            .ToListAsync(ct);

        // Load instance counts for all types in one query
        var instanceCounts = await _db.EntityInstances.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId)
            .GroupBy(i => i.EntityTypeId)
            .Select(g => new { TypeId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TypeId, x => x.Count, ct);

        return types.Select(et =>
        {
            var dto = EntityTypeMapping.ToDto(et);
            // The counts dictionary covers every type that has instances, including any beyond the
            // 1000 loaded; a missing key means no instances.
            var count = instanceCounts.TryGetValue(et.Id, out var c) ? c : 0;
            // The with expression returns a copy of the mapped record with only InstanceCount
            // replaced.
            return dto with { InstanceCount = count };
        }).ToList();
    }
}
