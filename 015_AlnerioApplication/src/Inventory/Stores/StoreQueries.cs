/*
 * Answers a list-stores request by handing the tenant database context and the current tenant's id
 * to StoreReader.Query, then materialising that query into a list asynchronously.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

public sealed record ListStoresQuery : IRequest<List<StoreDto>>;

public sealed class ListStoresQueryHandler : IRequestHandler<ListStoresQuery, List<StoreDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListStoresQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    /// <summary>
    /// The cancellation token reaches only ToListAsync, where the database query runs.
    /// </summary>
    public Task<List<StoreDto>> Handle(ListStoresQuery request, CancellationToken ct)
        => StoreReader.Query(_db, _tenant.TenantId).ToListAsync(ct);
}
