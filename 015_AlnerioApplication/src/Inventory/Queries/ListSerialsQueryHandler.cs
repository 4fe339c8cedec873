/*
 * Returns the newest 500 or fewer serial numbers of one inventory item in one branch for the
 * current tenant, optionally narrowed by status and store. Each row is paired with its store's
 * name, which is fetched in one lookup after the rows are loaded.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Alnerio.Application.Inventory.DTOs;

namespace Alnerio.Application.Inventory.Queries;

public class ListSerialsQueryHandler : IRequestHandler<ListSerialsQuery, List<SerialNumberDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListSerialsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<List<SerialNumberDto>> Handle(ListSerialsQuery request, CancellationToken ct)
    {
        // The tenant comes from the injected tenant service, not from the request, so callers
        // cannot name another tenant.
        var q = _db.SerialNumbers.AsNoTracking().Where(s =>
            s.TenantId == _tenant.TenantId && s.InventoryItemId == request.InventoryItemId && s.BranchId == request.BranchId);
        // A null, empty or whitespace status applies no status filter.
        if (!string.IsNullOrWhiteSpace(request.Status)) q = q.Where(s => s.Status == request.Status);
        if (request.StoreId is Guid sid) q = q.Where(s => s.StoreId == sid);

        // There is no paging, so serials older than the newest 500 are left out without notice.
        var rows = await q.OrderByDescending(s => s.CreatedAt).Take(500).ToListAsync(ct);
        var storeNames = await Stores.StoreNames.ForAsync(_db, rows.Select(s => s.StoreId), ct);
        // A store id missing from the lookup gets the default name instead of throwing.
        return rows.Select(s => new SerialNumberDto(
            s.Id, s.SerialNumber, s.Status, s.CreatedAt, s.StoreId, storeNames.GetValueOrDefault(s.StoreId))).ToList();
    }
}
