using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// The single source of truth for "this tenant's stock ownership is usable".
///
/// <see cref="IsUsableAsync"/> is ADVISORY; the store integrity state can
/// block a tenant outright.
/// </summary>
public sealed class StoreReadiness
{
    private readonly ITenantDbContext db;
    private readonly IStoreIntegrityState integrity;

    public const string RequirementKey = "stores";

    public StoreReadiness(ITenantDbContext db, IStoreIntegrityState integrity)
    {
        this.db = db;
        this.integrity = integrity;
    }

    public async Task<bool> IsUsableAsync(Guid tenantId, CancellationToken ct = default)
    {
        // The integrity block wins before any query runs, so a blocked tenant is never usable
        // whatever its data.
        if (integrity.Blocks(tenantId))
        {
            return false;
        }

        List<Guid> activeBranchIds = await db.Branches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.IsActive)
            .Select(b => b.Id)
            .ToListAsync(ct);

        List<Guid> sellingBranchIds = await db.Stores.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.IsSellingStore && s.IsActive)
            .Select(s => s.BranchId)
            .ToListAsync(ct);

        // Every active branch must have exactly one active selling store.
        Dictionary<Guid, int> sellingPerBranch = sellingBranchIds
            .GroupBy(b => b)
            .ToDictionary(g => g.Key, g => g.Count());
        // GetValueOrDefault gives 0 for a branch with no selling store, so both a missing store
        // (0) and duplicates (2 or more) fail; selling stores on inactive branches are never
        // checked.
        if (activeBranchIds.Any(b => sellingPerBranch.GetValueOrDefault(b) != 1))
        {
            return false;
        }

        // Every recorded (store, branch) stock pair must still match the
        // store's current branch.
        List<StoreBranchPair> pairs =
        [
            .. await db.BranchStocks.AsNoTracking()
                .Where(b => b.TenantId == tenantId)
                .GroupBy(b => new { b.StoreId, b.BranchId })
                .Select(g => new StoreBranchPair(g.Key.StoreId, g.Key.BranchId))
                .ToListAsync(ct),
        ];
        // Returning early skips the store lookup; the branch rule above still applies.
        if (pairs.Count == 0)
        {
            return true; // no stock rows yet — nothing to contradict
        }

        // Distinct keeps the Contains list to one entry per store even when several pairs share
        // it.
        List<Guid> pairStoreIds = [.. pairs.Select(p => p.StoreId).Distinct()];
        Dictionary<Guid, Guid> storeBranch = await db.Stores.AsNoTracking()
            .Where(s => pairStoreIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.BranchId, ct);

        // A store id missing from the lookup fails the check, just as a moved store does: a pair
        // (S, B1) fails when S now sits in B2.
        return pairs.All(p => storeBranch.TryGetValue(p.StoreId, out Guid branchId) && branchId == p.BranchId);
    }

    private sealed record StoreBranchPair(Guid StoreId, Guid BranchId);
}
