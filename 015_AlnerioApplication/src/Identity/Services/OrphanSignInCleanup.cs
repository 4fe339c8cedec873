using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Sweeps "zombie" sign-in accounts: a <c>UserIdentity</c> linked as Member to a company but
/// without a <c>UserProfile</c> there, left behind when a registration was interrupted after
/// the account was written. Such an account is unusable, yet its username and email stay taken.
/// </summary>
public static class OrphanSignInCleanup
{
    /// <summary>
    /// Minimum age of accounts the sweep removes, so it cannot race a registration that is
    /// still committing.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(15);

    private const int BatchSize = 200;

    /// <summary>
    /// Bounded sweep over every account older than <see cref="Grace"/> that is linked as Member
    /// to this company and has no profile. Returns how many were removed.
    /// </summary>
    public static async Task<int> SweepAsync(
        ICatalogDbContext catalog, ITenantDbContext db, Guid tenantId, DateTime nowUtc,
        ILogger logger, CancellationToken ct = default)
    {
        // Accounts created at or after this instant are skipped; with a now of 12:00 and the
        // 15-minute grace, only accounts created before 11:45 qualify.
        var cutoff = nowUtc - Grace;

        // Ordering by id and taking one batch keeps each sweep bounded; accounts beyond the first
        // 200 wait for a later sweep.
        var candidates = await catalog.TenantUsers.AsNoTracking()
            .Where(l => l.TenantId == tenantId && l.Role == TenantUserRole.Member)
            .Join(catalog.Users.AsNoTracking().Where(u => u.CreatedAt < cutoff),
                l => l.UserId, u => u.Id, (l, u) => u.Id)
            .OrderBy(id => id)
            .Take(BatchSize)
            .ToListAsync(ct);
        // Nothing to check, so the profile query against the tenant database is skipped.
        if (candidates.Count == 0) return 0;

        // Profiles live in the tenant database, not the catalog, so they cannot be joined in the
        // candidate query and are fetched by id instead.
        var withProfile = (await db.UserProfiles.AsNoTracking()
            .Where(p => candidates.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync(ct)).ToHashSet();

        var removed = 0;
        foreach (var userId in candidates.Where(id => !withProfile.Contains(id)))
        {
            // Each candidate is re-checked before deletion, because the batch query only knows
            // about its Member link to this tenant, not about other links or sign-ins.
            if (await RemoveIfOrphanAsync(catalog, tenantId, userId, ct))
            {
                removed++;
                logger.LogWarning(
                    "Removed sign-in account {UserId}: created for tenant {TenantId} without a profile (D775)",
                    userId, tenantId);
            }
        }
        return removed;
    }

    /// <summary>
    /// Removes one account right away, without the grace period, when the request that wrote it
    /// failed before its profile was saved. Never throws: the caller rethrows its own failure, and
    /// an account this misses is left for <see cref="SweepAsync"/>.
    /// </summary>
    public static async Task TryRemoveNowAsync(
        ICatalogDbContext catalog, ITenantDbContext db, Guid tenantId, Guid userId, ILogger logger)
    {
        try
        {
            if (await db.UserProfiles.AsNoTracking().AnyAsync(p => p.Id == userId))
                return;
            if (await RemoveIfOrphanAsync(catalog, tenantId, userId, CancellationToken.None))
                logger.LogWarning(
                    "Removed sign-in account {UserId}: its tenant {TenantId} profile was never written (D775)",
                    userId, tenantId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Could not remove sign-in account {UserId} of tenant {TenantId}; the sweep will retry", userId, tenantId);
        }
    }

    /// <summary>
    /// Removes the <c>TenantUser</c> and the account in one transaction (two separate writes
    /// would leave another username-holding orphan behind if the second write died). Only an
    /// account whose sole link is Member of this tenant and that has no refresh tokens is removed.
    /// </summary>
    private static async Task<bool> RemoveIfOrphanAsync(
        ICatalogDbContext catalog, Guid tenantId, Guid userId, CancellationToken ct)
    {
        var links = await catalog.TenantUsers.AsNoTracking()
            .Where(l => l.UserId == userId).ToListAsync(ct);
        // An account linked to any other tenant, or with a non-Member role here, is in use
        // elsewhere and must be kept.
        if (links.Count != 1 || links[0].TenantId != tenantId || links[0].Role != TenantUserRole.Member)
            return false;
        // An account with refresh tokens has been signed in with, so it is not a zombie.
        if (await catalog.RefreshTokens.AsNoTracking().AnyAsync(r => r.UserId == userId, ct))
            return false;

        DbContext? dbContext = catalog as DbContext;
        // A transaction is opened only when none is active; inside a caller's transaction the two
        // deletes join it and the caller commits.
        IDbContextTransaction? transaction =
            dbContext is { Database.CurrentTransaction: null } ctx
                ? await ctx.Database.BeginTransactionAsync(ct)
                : null;
        try
        {
            // The link is deleted before the account it references.
            await catalog.TenantUsers
                .Where(l => l.UserId == userId && l.TenantId == tenantId)
                .ExecuteDeleteAsync(ct);
            var deleted = await catalog.Users
                .Where(u => u.Id == userId)
                .ExecuteDeleteAsync(ct);
            if (transaction is not null) await transaction.CommitAsync(ct);
            // Zero means the account was already gone, so it is not counted as removed.
            return deleted > 0;
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }
}
