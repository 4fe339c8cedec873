/*
 * Store-name helpers that turn batches of ids into names and keep names unique within a branch.
 * Uniqueness is checked before saving with EnsureFreeAsync and again after a failed save in
 * SaveAsync, and both raise the same STORE_NAME_DUPLICATE conflict.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

internal static class StoreNames
{
    public static async Task<Dictionary<Guid, string>> ForAsync(ITenantDbContext db, IEnumerable<Guid> storeIds, CancellationToken ct)
    {
        // Ids are de-duplicated, and an empty input returns an empty map without a query. Ids that
        // match no store are left out of the result.
        var ids = storeIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        return await db.Stores.AsNoTracking()
                       .Where(s => ids.Contains(s.Id))
                       .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
    }

    // the store has to be unique to its own branch — another branch reusing the same
    // name is fine, the key is (branch, name) and not (name) alone
    public static async Task EnsureFreeAsync(ITenantDbContext db, Guid tenantId, Guid branchId, string name, Guid? exceptId, CancellationToken ct)
    {
        var taken = await db.Stores.AsNoTracking()
                        .AnyAsync(s => s.TenantId == tenantId && s.BranchId == branchId && s.Name == name
                                         && (exceptId == null || s.Id != exceptId), ct);
        if (taken)
        {
            throw Duplicate(name);
        }
    }

    public static async Task SaveAsync(ITenantDbContext db, Guid tenantId, Guid branchId, Guid storeId, string name, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            if (await db.Stores.AsNoTracking().AnyAsync(s => s.TenantId == tenantId && s.BranchId == branchId && s.Name == name && s.Id != storeId, ct))
            {
                throw Duplicate(name);
            }
            throw;
        }
    }

    private static ConflictException Duplicate(string name)
        => new("STORE_NAME_DUPLICATE", $"This branch already has a store named '{name}'.") { Details = new { name } };
}
