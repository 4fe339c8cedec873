using FluentValidation;
using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Selling-store promotion handler — clears the flag on whichever store is
/// currently the selling store of the target's branch and sets it on the target, atomically.
///
/// <para>Decoupled from the rest of store update (name / phone / hours —
/// those still go through <c>UpdateStoreCommand</c>) so promoting a
/// store to be its branch's selling store doesn't rewrite a stale shape of
/// the rest of the store.</para>
/// </summary>
public sealed class SetSellingStoreCommandHandler
    : IRequestHandler<SetSellingStoreCommand, StoreDto>
{
    private readonly ICurrentTenantService  _tenant;
    private readonly ITenantDbContext       _db;

    /// <summary>Wires tenant resolution and database access for the promote handler.</summary>
    public SetSellingStoreCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db     = db;
    }

    /// <summary>Clears the previous selling store and promotes the target atomically.</summary>
    public async Task<StoreDto> Handle(SetSellingStoreCommand request, CancellationToken ct)
    {
        // A missing id becomes NotFoundException before any transaction opens, so nothing is
        // written for an unknown store.
        var target = await _db.Stores.FirstOrDefaultAsync(s => s.Id == request.StoreId, ct)
            ?? throw new NotFoundException(nameof(Store), $"id='{request.StoreId}'");

        // No-op shortcut: caller is asking to set a store that's already
        // selling. Return the unchanged DTO rather than running a write
        // transaction that bumps the modified-audit fields for no reason.
        if (target.IsSellingStore) return await StoreReader.ReadAsync(_db, _tenant.TenantId, target.Id, ct);

        // Find the current selling store of the target's branch — there's one
        // selling store per branch.
        var currentId = await _db.Stores
            .Where(s => s.IsSellingStore && s.BranchId == target.BranchId)
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(ct);

        // One transaction wraps the two flips so a partial commit
        // can't leave us with two (or zero) selling stores.
        var now = DateTime.UtcNow;
        // The actor is the current user's id as text, as the other store writes record it.
        var actor = _tenant.UserId.ToString();

        // The flag flips run as ExecuteUpdateAsync, which writes straight to the database and
        // skips the change tracker; only this explicit transaction ties the clear and the set into
        // one commit.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The id check guards against the target having turned selling after the shortcut read
            // it; clearing and then setting the same row would be redundant.
            if (currentId is Guid cid && cid != request.StoreId)
            {
                await _db.Stores
                    .Where(s => s.Id == cid)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(x => x.IsSellingStore, false)
                        .SetProperty(x => x.ModifiedAt,     now)
                        .SetProperty(x => x.ModifiedBy,     actor), ct);
            }

            // This runs even when no current selling store was found, so a tenant with zero
            // storefronts ends up with exactly one.
            await _db.Stores
                .Where(s => s.Id == request.StoreId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.IsSellingStore, true)
                    .SetProperty(x => x.ModifiedAt,     now)
                    .SetProperty(x => x.ModifiedBy,     actor), ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None lets the rollback still run when the failure came from the
            // request token being cancelled.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }

        // Re-read so the response reflects the post-promotion
        // state (flag flipped server-side without touching the
        // already-loaded `target` instance).
        var promoted = await _db.Stores.AsNoTracking().FirstOrDefaultAsync(s => s.Id == request.StoreId, ct)
            ?? throw new InvalidOperationException("SetSellingStore target store gone after promotion.");
        return await StoreReader.ReadAsync(_db, _tenant.TenantId, promoted.Id, ct);
    }
}
