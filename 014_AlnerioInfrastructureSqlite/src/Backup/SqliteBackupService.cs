/*
 * Makes an on-demand copy of the configured SQLite database into a backup directory, checks it,
 * and records the outcome in a shared status store. BackupNowAsync runs one backup at a time
 * behind a static semaphore. It sweeps old temp files, copies into a uniquely named temp file,
 * verifies it, and moves it over the dated target name. It then prunes files past the retention
 * window. The copy and verify steps are delegates, so the second constructor can substitute them
 * while the first uses the SQLite backup API and an IBackupVerifier. Each failure path records a
 * coded failure in the status store before it throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Backup;

/// <summary>
/// On-demand online backup (sqlite3_backup_init/step/finish via the SQLite backup API)
/// to a staged temp file, integrity-verified, then atomically promoted. The retention
/// window prunes older files after success.
/// </summary>
public sealed class SqliteBackupService : Alnerio.Application.Backup.IBackupService
{
    private readonly string _dbPath;
    private readonly string _backupDir;
    private readonly int _retentionDays;
    /// <summary>
    /// The copy delegate receives (source database path, temp path). The verify delegate receives
    /// the temp path and returns false to reject the copy.
    /// </summary>
    private readonly Func<string, string, Task> _copy;
    private readonly Func<string, bool> _verify;
    private readonly Alnerio.Application.Backup.BackupStatusStore _status;
    private readonly Microsoft.Extensions.Logging.ILogger<SqliteBackupService> _logger;

    public SqliteBackupService(
        Microsoft.Extensions.Configuration.IConfiguration config,
        Alnerio.Application.Backup.IBackupVerifier verifier,
        Alnerio.Application.Backup.BackupStatusStore status,
        Microsoft.Extensions.Logging.ILogger<SqliteBackupService> logger)
        : this(config, (src, tmp) => OnlineBackupCopy(src, tmp), verifier.Verify, status, logger)
    { }

    /// <summary>
    /// This constructor only reads configuration. It does not check that the database or the backup
    /// directory exists; that happens on each backup call.
    /// </summary>
    public SqliteBackupService(
        Microsoft.Extensions.Configuration.IConfiguration config,
        Func<string, string, Task> copy,
        Func<string, bool> verify,
        Alnerio.Application.Backup.BackupStatusStore status,
        Microsoft.Extensions.Logging.ILogger<SqliteBackupService> logger)
    {
        _copy = copy; _verify = verify; _status = status; _logger = logger;
        // A missing or whitespace DbPath leaves _dbPath null. BackupNowAsync then fails with
        // BACKUP_UNAVAILABLE instead of throwing here.
        _dbPath = string.IsNullOrWhiteSpace(config["DbPath"]) ? null : Path.GetFullPath(config["DbPath"]);
        // A missing or unparsable value falls back to 30 days, which is passed to the retention
        // pruner.
        _retentionDays = config.GetValue<int>("Backup:RetentionDays", 30);
        // When Backup:Directory is unset, backups go to a "backups" folder beside the database,
        // for example C:\data\pos.db gives C:\data\backups. With no DbPath the fallback is
        // "./backups" relative to the working directory.
        _backupDir = config["Backup:Directory"]
                     ?? Path.Combine(Path.GetDirectoryName(_dbPath ?? ".") ?? ".", "backups");
    }

    /// <summary>
    /// The source opens read-write and the destination is created if absent. Pooling is off on
    /// both, so disposing the connections closes the files before the caller moves or deletes the
    /// temp file.
    /// </summary>
    private static Task OnlineBackupCopy(string dbPath, string tmpPath)
    {
        var src = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ConnectionString;

        var dest = new SqliteConnectionStringBuilder
        {
            DataSource = tmpPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ConnectionString;

        return Task.Run(() =>
        {
            using var srcConn = new SqliteConnection(src);
            using var destConn = new SqliteConnection(dest);
            srcConn.Open();
            destConn.Open();
            // BackupDatabase copies the whole source into the destination through SQLite's online
            // backup, so the source does not need to be idle.
            srcConn.BackupDatabase(destConn);
        });
    }

    /// <summary>
    /// Cancellation is honoured only before and while waiting for the gate. Once the copy starts,
    /// it runs to completion.
    /// </summary>
    public async Task<Alnerio.Application.Backup.BackupInfo> BackupNowAsync(CancellationToken ct)
    {
        if (_dbPath == null || !File.Exists(_dbPath))
        {
            _logger.LogWarning("Backup unavailable: no DB at {Path}", _dbPath);
            _status.RecordFailure("BACKUP_UNAVAILABLE", "No database file is configured to back up.", DateTime.UtcNow);
            throw new Alnerio.Application.Backup.BackupFailedException("BACKUP_UNAVAILABLE", "No database file is configured to back up.");
        }

        ct.ThrowIfCancellationRequested();
        // The gate is static, so it serialises backups across every instance in the process.
        await BackupGate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(_backupDir);
            // Stale temp files are swept on each run before the new temp file exists, so the
            // current run's file is never swept.
            CleanupStaleTempFiles();

            // The file name uses the local calendar date, not the UTC date. As a result, two
            // backups on the same local day share one target name.
            var today = DateOnly.FromDateTime(DateTime.Now);
            var fileName = Alnerio.Application.Backup.BackupFiles.GetBackupFileName(today);
            var target = Path.Combine(_backupDir, fileName);
            // The temp name is the target plus "." + 32 hex digits + ".tmp". This keeps it out of
            // the "pos-*.db" retention pattern and inside the "*.tmp*" sweep pattern.
            var tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                await _copy(_dbPath, tmp);

                // A rejected copy is deleted together with its sidecars before the failure is
                // recorded. This exception is not an IOException or SqliteException, so the catch
                // below lets it through unchanged.
                if (!_verify(tmp))
                {
                    TryDeleteWithSidecars(tmp);
                    _status.RecordFailure("BACKUP_VERIFY_FAILED", "The backup copy failed verification.", DateTime.UtcNow);
                    throw new Alnerio.Application.Backup.BackupFailedException("BACKUP_VERIFY_FAILED", "The backup copy failed verification.");
                }

                // The target is overwritten, so a second backup on the same day replaces the first
                // one.
                File.Move(tmp, target, overwrite: true);
                TryDelete(tmp + "-shm");
                TryDelete(tmp + "-wal");

                // Pruning runs only after the new file is in place. If the copy fails, older
                // backups survive.
                foreach (var path in Alnerio.Application.Backup.BackupFiles.ComputeFilesToDelete(
                             Directory.EnumerateFiles(_backupDir, "pos-*.db"), _retentionDays))
                    TryDelete(path);

                var length = new FileInfo(target).Length;
                _status.RecordSuccess(fileName, DateTime.UtcNow);
                return new Alnerio.Application.Backup.BackupInfo(fileName, today, length);
            }
            catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException)
            {
                // Only IO and SQLite errors reach here. The temp file is removed, and the error is
                // mapped to a coded BackupFailedException that is both recorded and thrown.
                TryDeleteWithSidecars(tmp);
                var failure = ClassifyBackupFailure(ex);
                _status.RecordFailure(failure.Code, failure.Message, DateTime.UtcNow);
                throw failure;
            }
        }
        finally { BackupGate.Release(); }
    }

    /// <summary>Sweeps orphan *.tmp* files older than a day (crashed prior runs).</summary>
    private void CleanupStaleTempFiles()
    {
        try
        {
            // Files last written more than 24 hours ago are treated as leftovers from an
            // interrupted run. The pattern also matches the temp files' -shm and -wal sidecars.
            var cutoff = DateTime.UtcNow.AddDays(-1);
            var stale = Directory.EnumerateFiles(_backupDir, "*.tmp*");
            foreach (var file in stale)
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Stale temp cleanup failed: {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            // Sweep errors are only logged, so a failed cleanup never stops the backup itself.
            _logger.LogWarning(ex, "Stale temp enumeration failed in {Dir}", _backupDir);
        }
    }

    private static Alnerio.Application.Backup.BackupFailedException ClassifyBackupFailure(Exception ex)
    {
        // SQLite result code 13 is SQLITE_FULL, which is reported as disk full.
        if (ex is SqliteException { SqliteErrorCode: 13 })
            return new Alnerio.Application.Backup.BackupFailedException("BACKUP_DISK_FULL", "Not enough disk space to write the backup.", ex);

        if (ex is IOException io)
            return Alnerio.Application.Backup.BackupErrorClassifier.Classify(io);

        return new Alnerio.Application.Backup.BackupFailedException("BACKUP_FAILED", "The backup could not be written.", ex);
    }

    private static readonly SemaphoreSlim BackupGate = new(1, 1);

    /// <summary>Best-effort delete, logged on failure.</summary>
    private void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _logger.LogWarning(ex, "Cleanup delete failed: {File}", path); }
    }

    /// <summary>Deletes a failed temp file plus its SQLite WAL sidecars (Delete journal
    /// mode rarely leaves them, but cleaned opportunistically).</summary>
    private void TryDeleteWithSidecars(string tmpPath)
    {
        TryDelete(tmpPath);
        TryDelete(tmpPath + "-shm");
        TryDelete(tmpPath + "-wal");
    }

    /// <summary>
    /// Listing reads the backup directory directly and does not take the gate.
    /// </summary>
    public IReadOnlyList<Alnerio.Application.Backup.BackupInfo> ListBackups()
        => Alnerio.Application.Backup.BackupFiles.ListPosBackups(_backupDir);
}
