using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;

namespace Alnerio.Application.Identity;

/// <summary>First-run ownership claim. Until an owner exists, setup is offered
/// instead of a sign-in. The claim flips the one pending account into the first
/// real owner - same id, so nothing that references the owner has to move. It
/// is not a back door: once an owner exists it refuses.</summary>
public static class OwnerOnboarding
{
    /// <summary>True while no owner exists, i.e. the login screen should offer
    /// setup instead of a sign-in it cannot complete. Lives with the claim so
    /// the two can never disagree about what "no owner" means.</summary>
    public static async Task<bool> NeedsSetupAsync(ICatalogDbContext db, CancellationToken ct)
        => !await db.Users.AnyAsync(u => u.IsActive, ct);

    /// <summary>
    /// Converts the pending account in place: keeps its id, replaces what the
    /// person actually typed, and flips IsActive in the same statement that
    /// sets the hash.
    /// </summary>
    /// <exception cref="DomainException">
    /// OWNER_ALREADY_EXISTS when someone is already in; NO_PENDING_OWNER when
    /// there is no pending account to claim.
    /// </exception>
    public static async Task<UserIdentity> ClaimAsync(
        ICatalogDbContext db,
        string email,
        string passwordHash,
        string fullName,
        DateTime now,
        CancellationToken ct)
    {
        // A cheap early refusal. The guarded update below is what actually enforces it when two
        // claims race.
        if (await db.Users.AnyAsync(u => u.IsActive, ct))
            throw new DomainException("OWNER_ALREADY_EXISTS", "An owner account already exists.");

        // Oldest pending account first, with the id as a tie-break, so the same account is chosen
        // every time even when several share a CreatedAt.
        var pending = await db.Users
            .Where(u => !u.IsActive)
            .OrderBy(u => u.CreatedAt)
            .ThenBy(u => u.Id)
            .Select(u => (Guid?)u.Id)
            .FirstOrDefaultAsync(ct);

        // Nothing pending is expected when a real owner is already active;
        // checking it first tells the caller which of the two it is.
        if (!pending.HasValue)
        {
            // An owner may have been activated between the first check and the pending lookup.
            // Re-checking keeps that case from being reported as NO_PENDING_OWNER.
            if (await db.Users.AnyAsync(u => u.IsActive, ct))
                throw new DomainException("OWNER_ALREADY_EXISTS", "An owner account already exists.");
            // Reached only when there is neither an active user nor a pending one to claim.
            throw new DomainException("NO_PENDING_OWNER", "No pending owner account to claim.");
        }

        var normalized = email.Trim().ToLowerInvariant();
        // A blank or whitespace-only name still yields a usable display name.
        var name = string.IsNullOrWhiteSpace(fullName) ? "Owner" : fullName.Trim();
        var id = pending.Value;

        // IsActive flips in the SAME statement that sets the hash, so there is
        // never a state where the hash sits on a still-pending account.
        // Guarded on BOTH "still pending" and "no one already active", so a
        // second claim that lost the race changes zero rows instead of
        // overwriting the owner the first one produced.
        var rows = await db.Users
            .Where(u => u.Id == id && !u.IsActive
                && !db.Users.Any(other => other.IsActive))
            .ExecuteUpdateAsync(set => set
                .SetProperty(u => u.Email, normalized)
                .SetProperty(u => u.FullName, name)
                .SetProperty(u => u.PasswordHash, passwordHash)
                .SetProperty(u => u.IsActive, true)
                .SetProperty(u => u.ModifiedAt, now),
                ct);

        // Zero rows covers both a lost race and an account that stopped being pending. Both mean
        // the claim cannot go ahead.
        if (rows == 0)
            throw new DomainException("OWNER_ALREADY_EXISTS", "An owner account already exists.");

        // ExecuteUpdateAsync bypasses the change tracker, so the row is read back fresh rather
        // than taken from any tracked copy.
        return await db.Users.AsNoTracking().FirstAsync(u => u.Id == id, ct);
    }
}
