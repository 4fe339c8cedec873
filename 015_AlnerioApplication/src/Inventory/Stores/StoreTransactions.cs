using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Enter-once ownership of a tenant write transaction.
/// </summary>
/// <remarks>
/// A handler that cannot tell whether an OUTER caller already opened a
/// transaction must not call <c>Database.BeginTransactionAsync</c> blind:
/// relational databases reject a nested BEGIN ("A transaction is already in
/// progress"). Joining the ambient transaction avoids that.
/// </remarks>
public static class StoreTransactions
{
    /// <summary>
    /// Returns a newly opened transaction that this handler owns, or
    /// <c>null</c> if the CALLER already owns one — in which case this handler
    /// must leave committing to that caller.
    /// </summary>
    public static async Task<IDbContextTransaction?> BeginOrJoinAsync(
        ITenantDbContext db, CancellationToken ct) =>
        db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(ct)
            : null;

    /// <summary>
    /// Drops this request's unsaved, possibly partial writes.
    /// </summary>
    /// <remarks>
    /// Clears the change tracker rather than rolling back, so that no partial
    /// graph is left for a later <c>SaveChanges</c>.
    /// </remarks>
    public static void Abandon(ITenantDbContext db) => db.ChangeTracker.Clear();
}
