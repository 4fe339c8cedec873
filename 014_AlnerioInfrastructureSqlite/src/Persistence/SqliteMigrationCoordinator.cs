using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// How long SQLite migration coordination waits for the cross-process lock and
/// how it treats a leftover <c>__EFMigrationsLock</c> row.
/// </summary>
/// <remarks>
/// Three knobs, so the dev-box proof needs no wall-clock wait and a pathological
/// migration is not falsely declared abandoned:
/// <para><see cref="StaleRowAge"/> — an existing lock row written by someone else
/// is treated as abandoned only once its recorded time is at least this old.
/// Production uses 2 min (a migration holds the lock for seconds at most);
/// the dev proof injects seconds.</para>
/// <para><see cref="PollInterval"/> — retry cadence while the cross-process lock
/// is busy or a fresh lock row is seen.</para>
/// <para><see cref="ReportInterval"/> — throttle for the operator-visible
/// "waiting …" log (a steady heartbeat, not one line per poll).</para>
/// </remarks>
public sealed record SqliteMigrationLockOptions
{
    /// <summary>The production defaults: 2 min stale age, 500 ms poll, a wait
    /// heartbeat every 10 s.</summary>
    public SqliteMigrationLockOptions() { }

    public TimeSpan StaleRowAge { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan ReportInterval { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Cross-process, cross-startup coordination for SQLite's non-transactional
/// migrations. <c>MigrateAsync</c> cannot take SQLite's native write lock
/// (PRAGMA foreign_keys=0 / journal_mode are connection-global), so EF's
/// "__EFMigrationsLock" row is the only write lock — and a startup that dies
/// between the lock insert and its delete strands it, leaving the next startup
/// to wait forever. This coordinator serializes SQLite migration in front of
/// EF: a per-database lock FILE both starts and stays busy for the whole
/// migration, so a second process waits WITHOUT touching the database (an
/// operator who stops it loses nothing), and a lock row left by a dead process
/// is cleared once it is older than the configured staleness.
/// </summary>
public static class SqliteMigrationCoordinator
{
    private const string LockTable = "__EFMigrationsLock";

    /// <summary>The per-database cross-process lock FILE path.</summary>
    public static string LockFilePath(string dbPath) => Path.GetFullPath(dbPath) + ".migrating.lock";

    /// <summary>Migrates with cross-process + cross-startup coordination: wait
    /// for the file lock, clear the lock row only when proven abandoned, then
    /// hand the untouched lock row to EF.</summary>
    public static async Task MigrateAsync(
        DbContext db,
        string dbPath,
        ILogger logger,
        SqliteMigrationLockOptions? options = null,
        CancellationToken ct = default)
    {
        options ??= new SqliteMigrationLockOptions();
        // The file lock is released, and its file deleted, only after EF's migration completes or
        // throws.
        await using var fileLock = await AcquireAsync(dbPath, logger, options, ct);
        await MigrateHoldingLockAsync(db, logger, options, ct);
    }

    /// <summary>
    /// The coordinated migrate for a caller that ALREADY holds the cross-process
    /// lock file (e.g. <c>createdb</c> runs the versioned upgrade and the managed
    /// migration under one hold rather than re-acquiring it mid-migration):
    /// clears an abandoned lock row, then hands the untouched lock row to EF.
    /// </summary>
    public static async Task MigrateHoldingLockAsync(
        DbContext db,
        ILogger logger,
        SqliteMigrationLockOptions? options = null,
        CancellationToken ct = default)
    {
        options ??= new SqliteMigrationLockOptions();
        await ClearAbandonedLockRowAsync(db, logger, options, ct);
        await db.Database.MigrateAsync(ct);
    }

    /// <summary>Acquires the cross-process lock FILE (held for the process
    /// lifetime), or <c>null</c> when another process holds it.</summary>
    public static MigrationFileLock? TryAcquire(string dbPath) => MigrationFileLock.TryOpen(LockFilePath(dbPath));

    /// <summary>Waits for the cross-process lock FILE, throttling the operator
    /// report; never touches the lock row.</summary>
    public static async Task<MigrationFileLock> AcquireAsync(
        string dbPath,
        ILogger logger,
        SqliteMigrationLockOptions options,
        CancellationToken ct = default)
    {
        var filePath = LockFilePath(dbPath);
        var waited = System.Diagnostics.Stopwatch.StartNew();
        // Starting at zero makes the first failed attempt log at once; after that it logs once per
        // ReportInterval, for example at 0 s, 10 s and 20 s.
        var nextReport = TimeSpan.Zero;
        while (true)
        {
            if (MigrationFileLock.TryOpen(filePath) is { } lockFile)
            {
                // The "finished" line is logged only when at least one poll was actually waited
                // out, so an uncontended start stays quiet.
                if (waited.Elapsed > options.PollInterval)
                {
                    logger.LogWarning(
                        "Database upgrade: the other upgrade finished after {Seconds:F0} s; continuing.",
                        waited.Elapsed.TotalSeconds);
                }
                return lockFile;
            }
            if (waited.Elapsed >= nextReport)
            {
                logger.LogWarning(
                    "Database upgrade: another process is upgrading this database, or its lock file cannot be opened ({LockFile}); waiting ({Seconds:F0} s so far). The server starts when it is free.",
                    filePath,
                    waited.Elapsed.TotalSeconds);
                nextReport += options.ReportInterval;
            }
            // Cancellation throws from here; no lock file is held at that point.
            await Task.Delay(options.PollInterval, ct);
        }
    }

    /// <summary>Opens the DB connection and proves whether a lock row older than
    /// the staleness is present. Deletes only that exact row; returns whether it
    /// did, so the caller announces once.</summary>
    public static async Task<bool> ClearAbandonedLockRowAsync(
        DbContext db,
        ILogger logger,
        SqliteMigrationLockOptions options,
        CancellationToken ct = default)
    {
        var connection = db.Database.GetDbConnection();
        // Only a connection this method opened is closed again, so a caller's already open
        // connection stays open afterwards.
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) await connection.OpenAsync(ct);
        try
        {
            // A database that has never been migrated has no lock table, so there is no row to
            // clear.
            if (!await LockTableExistsAsync(connection, ct)) return false;
            var waited = System.Diagnostics.Stopwatch.StartNew();
            var nextReport = TimeSpan.Zero;
            while (true)
            {
                // Rereads the stamp each pass, because another process may delete or rewrite the
                // row while this one waits.
                var stamp = await ReadLockStampAsync(connection, ct);
                if (stamp is null) return false;
                var age = AgeOf(stamp);
                // With the 2 min default, a row stamped 90 s ago keeps the loop polling; once it
                // is 120 s old it is deleted.
                if (age >= options.StaleRowAge)
                {
                    // Zero rows deleted means the stamp no longer matches, so the loop rereads
                    // instead of returning.
                    if (await DeleteLockRowAsync(connection, stamp, ct) > 0)
                    {
                        logger.LogWarning(
                            "Database upgrade: cleared an abandoned migration lock left by an interrupted upgrade (written {Stamp}, {Minutes:F1} min ago); resuming the upgrade from the applied migrations (D839).",
                            stamp,
                            age.TotalMinutes);
                        return true;
                    }
                    // The row changed between read and delete (another process
                    // acted); re-read rather than guess.
                    continue;
                }
                if (waited.Elapsed >= nextReport)
                {
                    logger.LogWarning(
                        "Database upgrade: a migration lock written {Stamp} is still recent; waiting until it is {Minutes:F0} min old before treating it as abandoned (another program may be upgrading).",
                        stamp,
                        options.StaleRowAge.TotalMinutes);
                    nextReport += options.ReportInterval;
                }
                // Cancellation through ct is the only way out while a recent row persists, since
                // the loop has no overall timeout.
                await Task.Delay(options.PollInterval, ct);
            }
        }
        finally
        {
            if (opened) await connection.CloseAsync();
        }
    }

    private static TimeSpan AgeOf(string stamp)
    {
        // A stamp without an offset is read as UTC, so it matches the UtcNow comparison below.
        if (!DateTimeOffset.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var acquired))
        {
            // A row whose time cannot be parsed counts as stale.
            return TimeSpan.MaxValue;
        }
        // A stamp in the future gives a negative age, which stays below StaleRowAge and keeps the
        // loop waiting.
        return DateTimeOffset.UtcNow - acquired;
    }

    // ADO.NET is used against "__EFMigrationsLock" directly (not DbContext);
    // each read/write uses its own command.
    private static async Task<bool> LockTableExistsAsync(
        System.Data.Common.DbConnection connection,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        AddParameter(cmd, "$name", LockTable);
        var value = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    private static async Task<string?> ReadLockStampAsync(
        System.Data.Common.DbConnection connection,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        // EF keeps a single lock row with Id 1; its Timestamp is the only evidence of age.
        cmd.CommandText = "SELECT \"Timestamp\" FROM \"__EFMigrationsLock\" WHERE \"Id\" = 1";
        var value = await cmd.ExecuteScalarAsync(ct);
        return value is null || value is DBNull
            ? null
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static async Task<int> DeleteLockRowAsync(
        System.Data.Common.DbConnection connection,
        string stamp,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        // Matching on the stamp just read makes the delete a compare-and-swap: a row rewritten by
        // a new holder survives.
        cmd.CommandText = "DELETE FROM \"__EFMigrationsLock\" WHERE \"Id\" = 1 AND \"Timestamp\" = $stamp";
        AddParameter(cmd, "$stamp", stamp);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    private static void AddParameter(System.Data.Common.DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}

/// <summary>
/// The cross-process migration lock FILE: one exclusive, delete-on-dispose
/// host marker per database. A second process waiting on the same lock sees
/// the file busy and waits WITHOUT touching the db — that, not SQLite locking, is
/// the cross-process safeguard.
/// </summary>
public sealed class MigrationFileLock : IAsyncDisposable, IDisposable
{
    private readonly System.IO.FileStream _stream;

    private MigrationFileLock(System.IO.FileStream stream) => _stream = stream;

    /// <summary>The lock file path.</summary>
    public string Path => _stream.Name;

    /// <summary>Tries to take the exclusive lock. Returns null when another
    /// process (or another handle in this one) holds it.</summary>
    internal static MigrationFileLock? TryOpen(string path)
    {
        try
        {
            // Creates the database's directory so the lock can be taken before the database file
            // exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var stream = new System.IO.FileStream(
                path,
                System.IO.FileMode.OpenOrCreate,
                System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None,
                bufferSize: 1,
                System.IO.FileOptions.DeleteOnClose);
            // Diagnostic content: who holds it and since when.
            var note = System.Text.Encoding.UTF8.GetBytes(
                $"pid {Environment.ProcessId} since {DateTimeOffset.UtcNow:O}{Environment.NewLine}");
            // OpenOrCreate can reopen a leftover file, so its earlier content is truncated before
            // the new note is written.
            stream.SetLength(0);
            stream.Write(note);
            stream.Flush();
            return new MigrationFileLock(stream);
        }
        catch (System.IO.IOException)
        {
            // An unreadable or busy file reads as "held", so callers keep polling rather than
            // fail.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Dispose() => _stream.Dispose();

    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
