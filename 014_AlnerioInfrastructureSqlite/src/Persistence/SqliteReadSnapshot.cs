using System.Data;
using Alnerio.Application.Common.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// SQLite implementation of <see cref="IReadSnapshot"/>: a deferred SERIALIZABLE
/// transaction on the context's own connection, attached to EF Core so that
/// every read and write through the context runs inside it until the returned
/// handle is disposed.
/// </summary>
public class SqliteReadSnapshot : IReadSnapshot
{
    /// <summary>
    /// Detaches the transaction from the DbContext, commits it, then disposes it
    /// and closes the connection.
    /// </summary>
    private sealed class Handle(ITenantDbContext db, SqliteTransaction tx) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            try
            {
                // Detaching first keeps EF from still pointing at a transaction that commit and
                // dispose are about to end.
                await db.Database.UseTransactionAsync(null);
                await tx.CommitAsync();
            }
            finally
            {
                // The connection closes whether or not the commit succeeded.
                await tx.DisposeAsync();
                await db.Database.CloseConnectionAsync();
            }
        }
    }

    /// <summary>Returned when the DbContext is already on a transaction.</summary>
    private sealed class NoopHandle : IAsyncDisposable
    {
        public static readonly NoopHandle Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Nested callers get a no-op handle, so only the outermost disposal commits and closes the
    /// connection.
    /// </summary>
    public async Task<IAsyncDisposable> BeginAsync(ITenantDbContext db, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is not null)
        {
            // Only the outermost snapshot holder opens the read transaction.
            return NoopHandle.Instance;
        }

        await db.Database.OpenConnectionAsync(ct);
        try
        {
            var connection = (SqliteConnection)db.Database.GetDbConnection();
            // Deferred means SQLite takes no lock until the first read, and the snapshot is fixed
            // from that read onward.
            var tx = connection.BeginTransaction(IsolationLevel.Serializable, deferred: true);
            await db.Database.UseTransactionAsync(tx, ct);
            return new Handle(db, tx);
        }
        catch
        {
            // The connection opened above is closed again if beginning or attaching the
            // transaction fails, then the error is rethrown.
            await db.Database.CloseConnectionAsync();
            throw;
        }
    }
}
