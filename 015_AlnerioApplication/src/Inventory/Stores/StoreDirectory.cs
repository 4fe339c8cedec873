using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Resolves, validates and locks stores. Resolution is only the target point; the check and the
/// stock debit happen together - that is the guard against concurrent movement and against a
/// foreign <c>storeId</c>. Writers must be inside <c>StoreTransactions.BeginOrJoinAsync</c>;
/// locking outside a transaction holds nothing and is an error.
/// </summary>
public static class StoreDirectory
{
    /// <summary>The branch's active selling store, or <c>null</c> when there is none.</summary>
    public static Task<Guid?> SellingStoreIdAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId, CancellationToken ct) =>
        db.Stores.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.BranchId == branchId
                        && s.IsSellingStore && s.IsActive)
            .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Whether any branch of the tenant has two or more stores, i.e. whether the tenant is
    /// multi-store.
    /// </summary>
    public static Task<bool> TenantHasStoresAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct) =>
        db.Stores.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .GroupBy(s => s.BranchId)
            .AnyAsync(g => g.Count() > 1, ct);

    /// <summary>
    /// The stock effect target. Without an explicit store it is the selling store - that keeps
    /// today's behaviour and the current flows' signature intact.
    /// </summary>
    /// <remarks>
    /// Does not lock. A stock effect locks the store through <see cref="LockForWriteAsync"/>.
    /// </remarks>
    /// <exception cref="DomainException">Not found, foreign to the branch, or deactivated.</exception>
    public static async Task<StoreRef> ResolveAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId, Guid? storeId = null, CancellationToken ct = default)
    {
        // An explicit id is looked up by tenant only, not by branch, so a store of another branch
        // is still found and then refused as foreign below instead of reported as missing.
        var store = storeId is { } id
            ? await db.Stores.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == id && s.TenantId == tenantId, ct)
            : await db.Stores.AsNoTracking()
                .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.BranchId == branchId
                                          && s.IsSellingStore, ct);

        // Only on the implicit path can a missing store mean a missing branch; checking the branch
        // here gives a branch-not-found error rather than a misleading store-not-found one.
        if (store is null && storeId is null
            && !await db.Branches.AsNoTracking().AnyAsync(b => b.Id == branchId && b.TenantId == tenantId, ct))
            throw new NotFoundException("Branch", branchId);

        if (store is null)
            throw new DomainException("STORE_NOT_FOUND", "This store does not exist.")
            {
                Details = new { StoreId = storeId, BranchId = branchId }
            };
        // Ownership is checked before activity, so a deactivated foreign store reports
        // STORE_NOT_IN_BRANCH.
        if (store.BranchId != branchId) throw NotInBranch(store.Name);
        if (!store.IsActive) throw Inactive(store.Name);

        return StoreRef.From(store);
    }

    /// <summary>
    /// Resolves a store the caller has already named and that must exist - the one behind a
    /// location or a printer. Unlike <see cref="ResolveAsync"/>, a deactivated store is not
    /// refused.
    /// </summary>
    /// <exception cref="DomainException">Not found or foreign to the branch.</exception>
    public static async Task<StoreRef> ResolveExistingAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId, Guid storeId, CancellationToken ct)
    {
        var store = await db.Stores.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == storeId && s.TenantId == tenantId, ct);

        if (store is null)
            throw new DomainException("STORE_NOT_FOUND", "This store does not exist.")
            {
                Details = new { StoreId = storeId, BranchId = branchId }
            };
        if (store.BranchId != branchId) throw NotInBranch(store.Name);

        return StoreRef.From(store);
    }

    /// <summary>The reference for an already loaded store.</summary>
    public static StoreRef RefOf(Store store) => StoreRef.From(store);

    /// <summary>
    /// Resolves and locks a writer's store: the resolution and the lock are one operation, not
    /// two.
    /// </summary>
    /// <exception cref="DomainException">Not found, foreign to the branch, or deactivated.</exception>
    public static async Task<StoreRef> ResolveForWriteAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId, Guid? storeId, CancellationToken ct)
    {
        var store = await ResolveAsync(db, tenantId, branchId, storeId, ct);
        await LockForWriteAsync(db, tenantId, store, selling: false, ct);
        return store;
    }

    /// <summary>
    /// Resolves the branch's selling store and locks it, retrying once when the reference is
    /// immediately invalidated. A stock effect without an explicit store uses the selling store,
    /// but nothing stops it being changed between the resolution and the lock.
    /// </summary>
    public static async Task<StoreRef> ResolveSellingForWriteAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId, CancellationToken ct)
    {
        // At most two attempts: the filter lets the second STORE_SELLING_CHANGED propagate, so the
        // loop never spins.
        for (var attempt = 1; ; attempt++)
        {
            // Re-resolves each round, because the first resolution is exactly what the concurrent
            // swap invalidated.
            var selling = await ResolveAsync(db, tenantId, branchId, null, ct);

            try
            {
                await LockForWriteAsync(db, tenantId, selling, selling: true, ct);
                return selling;
            }
            catch (DomainException e) when (e.Code == "STORE_SELLING_CHANGED" && attempt == 1)
            {
                // The selling store changed between the resolution and the lock.
            }
        }
    }

    /// <summary>
    /// Takes the row lock on an active store. Nothing of the store is changed here: the update
    /// sets <c>IsActive</c> to its own value.
    /// </summary>
    /// <remarks>
    /// With <paramref name="selling"/> the store must still be the selling store inside the lock -
    /// the resolution before it is not authoritative. If a concurrent command swapped the selling
    /// store in the meantime, the lock fails with <c>STORE_SELLING_CHANGED</c>. Otherwise a
    /// missing store and a deactivated one are reported as such.
    /// </remarks>
    /// <exception cref="DomainException">Not found, foreign to the tenant, deactivated, or the
    /// selling store changed.</exception>
    public static async Task LockForWriteAsync(
        ITenantDbContext db, Guid tenantId, StoreRef store, bool selling, CancellationToken ct)
    {
        EnsureTransaction(db);

        var id = store.Require().StoreId;

        var query = db.Stores.Where(s => s.Id == id && s.TenantId == tenantId && s.IsActive);

        // Validated against the object inside the lock, not against the reference before it: the
        // selling store must not have changed since the resolution.
        if (selling)
            query = query.Where(s => s.IsSellingStore);

        // A no-op update still takes the row's write lock until the transaction ends; the filter
        // doubles as the check, so zero rows means a condition failed inside the lock.
        var locked = await query.ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, x => x.IsActive), ct);

        if (locked > 0) return;

        // Under the selling filter a zero count cannot tell a swapped selling flag from a deleted
        // or deactivated store, so all of them are reported as a changed selling store and
        // retried.
        if (selling)
            throw new DomainException(
                "STORE_SELLING_CHANGED", "The branch's selling store changed. Try again.");

        // Read only to tell not-found from deactivated; the row is not locked by this read.
        var name = await db.Stores.AsNoTracking()
            .Where(s => s.Id == id && s.TenantId == tenantId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct);

        throw name is null ? NotFound(id) : Inactive(name);
    }

    /// <summary>
    /// Locks an existing store <b>without</b> re-checking whether it is active or selling.
    /// </summary>
    /// <exception cref="DomainException">The store does not exist or is foreign.</exception>
    public static async Task LockExistingAsync(
        ITenantDbContext db, Guid tenantId, StoreRef store, CancellationToken ct)
    {
        EnsureTransaction(db);

        var id = store.Require().StoreId;

        // No active or selling filter here, so a deactivated store is locked too; zero rows means
        // missing or another tenant's.
        var locked = await db.Stores.Where(s => s.Id == id && s.TenantId == tenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, x => x.IsActive), ct);

        if (locked == 0) throw NotFound(id);
    }

    /// <summary>
    /// Locks several stores in a fixed order - ascending by id - so two writers that lock the same
    /// pair can never lock them one in each order.
    /// </summary>
    public static async Task LockInOrderAsync(
        ITenantDbContext db, Guid tenantId,
        IEnumerable<(StoreRef Store, bool IsSelling)> stores, CancellationToken ct)
    {
        // Sorting by id gives every writer the same order for the same set; with one writer taking
        // A then B and another B then A each could wait on the other.
        foreach (var (store, isSelling) in stores.OrderBy(s => s.Store.StoreId))
        {
            // IsSelling entries are locked with selling: false, so they must be active but are not
            // required to still be the selling store.
            if (isSelling)
                await LockForWriteAsync(db, tenantId, store, selling: false, ct);
            else
                await LockExistingAsync(db, tenantId, store, ct);
        }
    }

    internal static void EnsureTransaction(ITenantDbContext db)
    {
        // Outside a transaction the update commits at once and its lock is released immediately,
        // so nothing would be held.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "The store lock must be taken inside the writer's transaction (StoreTransactions.BeginOrJoinAsync).");
    }

    internal static DomainException NotFound(Guid storeId) =>
        new("STORE_NOT_FOUND", "This store does not exist.") { Details = new { StoreId = storeId } };
    internal static DomainException NotInBranch(string name) =>
        new("STORE_NOT_IN_BRANCH", $"Store '{name}' belongs to another branch.")
        { Details = new { Store = name } };
    private static DomainException Inactive(string name) =>
        new("STORE_INACTIVE", $"Store '{name}' is deactivated.") { Details = new { Store = name } };
}
