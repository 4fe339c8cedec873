using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// AVAILABLE serials for an (item, branch, store) cell — the UI uses this
/// to decide whether any of a docket's lines for the item are covered
/// between issue & return. Same scoping rule as
/// <see cref="ListAvailableSerialsQuery"/> (a serial isn't enumerable to a
/// store when it's sitting with a technician under an active session), but
/// returns just the count — no need to ship the full list for a yes/no
/// decision.
/// </summary>
// The request record (inventory:view, Inventory feature; StoreId optional) is declared in CountAvailableSerialsQuery.cs.

public class CountAvailableSerialsQueryHandler : IRequestHandler<CountAvailableSerialsQuery, int>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public CountAvailableSerialsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<int> Handle(CountAvailableSerialsQuery request, CancellationToken ct)
    {
        // Reuses the list query's scoping so the count and the list always agree on which serials
        // are available in the store.
        var query = await ListAvailableSerialsQueryHandler.AvailableInStoreAsync(
            _db, _tenant.TenantId, request.InventoryItemId, request.BranchId, request.StoreId, ct);

        // A null query from the shared helper is treated as zero available serials rather than an
        // error, so callers always get a count. When it is not null, the count runs in the
        // database instead of loading the list.
        return query == null ? 0 : await query.CountAsync(ct);
    }
}
