using System.Data;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Pins the reporting connection to one snapshot for the life of an export.
///
/// A Repeatable Read transaction in PostgreSQL takes its snapshot at its first query, and
/// every later read in the transaction sees that same snapshot. The returned handle ends the
/// transaction when the export is done.
/// </summary>
public class NpgsqlReadSnapshot : IReadSnapshot
{
    /// <inheritdoc cref="IReadSnapshot.BeginAsync"/>
    public async Task<IAsyncDisposable> BeginAsync(ITenantDbContext db, CancellationToken ct)
    {
        // A transaction already in progress keeps its own snapshot and belongs to the caller;
        // a no-op handle leaves it alone.
        if (db.Database.CurrentTransaction is not null)
        {
            // Disposing this handle neither commits nor rolls back the caller's transaction.
            return NoopHandle.Instance;
        }

        // Repeatable Read fixes the snapshot at the first query, not here, so reads issued before
        // the export starts querying are outside it.
        var tx = await db.Database.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        return new Handle(tx);
    }

    /// <summary>Owns the open transaction and releases it when the export is done.</summary>
    private sealed class Handle : IAsyncDisposable
    {
        private readonly IDbContextTransaction _transaction;

        public Handle(IDbContextTransaction tx) => _transaction = tx;

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The transaction only read: rollback ends it.
                await _transaction.RollbackAsync();
            }
            finally
            {
                // Runs even when rollback throws, so the transaction and its connection hold are
                // always released.
                await _transaction.DisposeAsync();
            }
        }
    }

    /// <summary>The foreign-owned case: the snapshot and its lifetime belong to the caller.</summary>
    private sealed class NoopHandle : IAsyncDisposable
    {
        public static readonly NoopHandle Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
