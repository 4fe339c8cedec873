using System.Data;
using Npgsql;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// A lock that remains alive for as long as the connection that owns it.
/// The dedicated connection is essential: advisory locks are session-scoped, so a
/// pooled, reused or disposed connection could silently release or steal them.
/// </summary>
public sealed class PostgresAdvisoryLock : IAsyncDisposable
{
    // One stable key for the catalogue/control-plane initialization.
    public const long InitializationKey = 5422706996263405908L;

    // One stable key for the runtime lease.
    public const long RuntimeLeaseKey = 5422706996313145683L;

    // Distinct from both of the above.
    public const long CatalogMigrationKey = 5566812267125951815L;

    private readonly NpgsqlConnection _connection;
    private readonly long _key;
    private bool _held;

    private PostgresAdvisoryLock(NpgsqlConnection connection, long key)
    {
        _connection = connection;
        _key = key;
    }

    /// <summary>True while the lock session is alive. False once the connection dropped — callers must stop trusting the lock.</summary>
    public bool IsConnectionAlive => _connection.State == System.Data.ConnectionState.Open;

    /// <summary>
    /// Waits as long as it takes for the key. Use TryAcquireAsync when the caller should skip the
    /// work if another process holds it.
    /// </summary>
    public static async Task<PostgresAdvisoryLock> AcquireAsync(string connectionString, long key, CancellationToken ct = default)
    {
        // Pooling is turned off here, so disposing this connection ends the session and with it
        // any advisory lock it holds.
        var connection = OpenDedicated(connectionString);
        try
        {
            await connection.OpenAsync(ct);
            var handle = new PostgresAdvisoryLock(connection, key);
            // pg_advisory_lock blocks until the key is free; ct can cancel the wait, and then the
            // opened connection is disposed before the exception propagates.
            await handle.ExecuteAsync("SELECT pg_advisory_lock(@k)", ct);
            // _held is set only after the lock call returns, so a failed acquire never triggers an
            // unlock in DisposeAsync.
            handle._held = true;
            return handle;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>Returns null when another process already holds the key.</summary>
    public static async Task<PostgresAdvisoryLock?> TryAcquireAsync(string connectionString, long key, CancellationToken ct = default)
    {
        var connection = OpenDedicated(connectionString);
        try
        {
            await connection.OpenAsync(ct);
            var handle = new PostgresAdvisoryLock(connection, key);
            // pg_try_advisory_lock returns at once with true or false instead of waiting for the
            // holder.
            var acquired = await handle.ExecuteScalarBoolAsync("SELECT pg_try_advisory_lock(@k)", ct);
            if (!acquired)
            {
                // On failure the session is closed straight away, so no idle connection is left behind
                // for a lock that was never taken.
                await connection.DisposeAsync();
                return null;
            }

            handle._held = true;
            return handle;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    private static NpgsqlConnection OpenDedicated(string connectionString)
    {
        // Pooling = false → every lock gets its own physical session.
        var builder = new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false };
        return SharedPostgresTls.CreateConnection(builder.ConnectionString);
    }

    private async Task ExecuteAsync(string sql, CancellationToken ct)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("k", _key);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<bool> ExecuteScalarBoolAsync(string sql, CancellationToken ct)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("k", _key);
        var result = await cmd.ExecuteScalarAsync(ct);
        // Only a boxed true counts as acquired; DBNull or any other value reads as not acquired.
        return result is true;
    }

    /// <summary>
    /// Safe to call after the connection has dropped: the unlock is skipped or its error is
    /// swallowed, and the connection is still disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Explicit release first, so the key frees immediately.
            if (_held && _connection.State == System.Data.ConnectionState.Open)
            {
                await ExecuteAsync("SELECT pg_advisory_unlock(@k)", CancellationToken.None);
            }
        }
        catch
        {
            // Connection already gone — the session end released the lock anyway.
        }

        // The connection is always disposed, even when the unlock fails, and because it is
        // unpooled this closes the session.
        await _connection.DisposeAsync();
    }
}
