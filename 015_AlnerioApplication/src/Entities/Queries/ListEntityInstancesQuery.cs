/*
 * Lists the current tenant's entity instances of one type, optionally narrowed to an exact current
 * state. The query is built in stages, read without change tracking, sorted by name and capped at
 * 1000 rows. The handler then maps each row to a DTO with an empty attribute dictionary.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Queries;

/// <summary>
/// List entity instances by type, optionally further filtered by current state.
/// </summary>
public record ListEntityInstancesQuery(Guid EntityTypeId, string? State = null) : IRequest<List<EntityInstanceDto>>;

public class ListEntityInstancesQueryHandler : IRequestHandler<ListEntityInstancesQuery, List<EntityInstanceDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListEntityInstancesQueryHandler> _logger;

    public ListEntityInstancesQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListEntityInstancesQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<EntityInstanceDto>> Handle(ListEntityInstancesQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing entity instances for type {EntityTypeId}", request.EntityTypeId);

        var query = _db.EntityInstances
            .AsNoTracking()
            .Where(e => e.TenantId == _tenant.TenantId && e.EntityTypeId == request.EntityTypeId);

        // A null, empty or whitespace-only State skips this filter, so instances in every state
        // are returned. Otherwise only an exact string match on CurrentState passes.
        if (!string.IsNullOrWhiteSpace(request.State))
        {
            query = query.Where(e => e.CurrentState == request.State);
        }

        // Sorting before Take returns the first 1000 instances by name; any further rows are left
        // out without notice.
        var items = await query.OrderBy(e => e.Name).Take(1000).ToListAsync(ct);

        // Mapping runs in memory after the query. Attributes are not loaded, so each DTO gets a
        // new empty dictionary.
        return items
            .Select(e => new EntityInstanceDto(e.Id, e.EntityTypeId, e.Name, e.CurrentState, e.IsActive,
                new Dictionary<string, string>()))
            .ToList();
    }
}
