/*
 * Builds read-only store rows for one tenant, joined to their branch to get its name. Both public
 * methods share one private query, and ReadAsync narrows it to a single store id.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Inventory.Stores;

// Projects Store.BranchId through the Branch table to surface the
// human-readable name in admin lists.
public static class StoreReader
{
    /// <summary>
    /// A null storeId turns off the id filter, so every store of the tenant is returned.
    /// </summary>
    public static IQueryable<StoreDto> Query(ITenantDbContext db, Guid tenantId)
        => Query(db, tenantId, null);

    /// <summary>
    /// Throws NotFoundException when the query yields no row, which also happens for a store whose
    /// branch row is missing.
    /// </summary>
    public static async Task<StoreDto> ReadAsync(ITenantDbContext db, Guid tenantId, Guid storeId, CancellationToken ct)
        => await Query(db, tenantId, storeId).FirstOrDefaultAsync(ct)
           ?? throw new NotFoundException("Store", storeId);

    /// <summary>
    /// The inner join drops stores with no matching branch. Rows sort by branch name, then selling
    /// stores first, then store name.
    /// </summary>
    private static IQueryable<StoreDto> Query(ITenantDbContext db, Guid tenantId, Guid? storeId)
        => db.Stores.AsNoTracking()
            .Where(s => s.TenantId == tenantId && (storeId == null || s.Id == storeId))
            .Join(db.Branches.AsNoTracking(), s => s.BranchId, b => b.Id, (s, b) => new { s, b })
            .OrderBy(x => x.b.Name)
            .ThenByDescending(x => x.s.IsSellingStore)
            .ThenBy(x => x.s.Name)
            .Select(x => new StoreDto(
                x.s.Id,
                x.s.BranchId,
                x.b.Name,
                x.s.Name,
                x.s.IsSellingStore,
                x.s.IsActive,
                x.s.Id == x.s.BranchId));
}
