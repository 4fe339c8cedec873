using Alnerio.Application.Backup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alnerio.Infrastructure.Sqlite.Persistence;

namespace Alnerio.Infrastructure.Sqlite.Workers;

/// <summary>
/// Background service that takes a daily SQLite backup and then runs database maintenance.
///
/// Configuration (appsettings.json):
/// <code>
/// {
///   "Backup": {
///     "Directory": "C:\\AlnerioBackups",   // optional; defaults to "backups" subfolder next to DB
///     "RetentionDays": 30,                // optional; defaults to 30
///     "RunHour": 3,                        // optional; local time of day, defaults to 3 AM
///     "RunMinute": 30,                     // optional; defaults to :30
///     "StartupDelayMinutes": 10            // optional; how long to wait before the catch-up backup
///   }
/// }
/// </code>
///
/// Poll design: the worker polls every <see cref="PollInterval"/> and backs up
/// when the local clock has passed <c>RunHour:RunMinute</c> AND the last
/// successful run was on a different calendar date.
///
/// Startup catch-up handles the "PC happens to be off at 03:30" case:
/// on startup, if past the run time without today's file, we delay
/// (10 minutes by default) and then back up.
///
/// Local time, NOT UTC. The backup boundary is intended to align with
/// the user-visible "does today's data exist?" question, which is a
/// wall-clock question.
/// </summary>
public class SqliteDailyBackupWorker : BackgroundService
{
    /// <summary>
    /// With a 15-minute poll a backup starts up to 15 minutes after RunHour:RunMinute, e.g. between
    /// 03:30 and 03:45.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SqliteDailyBackupWorker> _logger;

    public SqliteDailyBackupWorker(
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        ILogger<SqliteDailyBackupWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Read from the root configuration, not from the registered connection string, so the
        // backup folder can be derived next to the file.
        var dbPath = _configuration["DbPath"];
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            _logger.LogWarning("No DbPath configured; daily backup worker will not run.");
            return;
        }

        // Retention is only logged here; pruning is left to IBackupService.
        var retentionDays = _configuration.GetValue<int>("Backup:RetentionDays", 30);
        var runHour = _configuration.GetValue<int>("Backup:RunHour", 3);
        var runMinute = _configuration.GetValue<int>("Backup:RunMinute", 30);
        // Default is a "backups" folder beside the absolute DB path; "." covers a path with no
        // directory part.
        var backupDir = _configuration["Backup:Directory"]
                        ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath)) ?? ".", "backups");

        Directory.CreateDirectory(backupDir);
        _logger.LogInformation(
            "Daily backup worker started. Backups directory: {Dir}, retention: {Days} days, schedule: {Hour:D2}:{Minute:D2} local",
            backupDir, retentionDays, runHour, runMinute);

        // Startup catch-up: if we're past today's run-time and no file exists
        // yet (e.g. the PC was off at run time), wait the configured delay and
        // then back up.
        var startupNow = DateTime.Now;
        // Catch-up decides by file existence rather than memory, so a restart after today's backup
        // does not repeat it.
        var todaysFile = Path.Combine(backupDir, BackupFiles.GetBackupFileName(DateOnly.FromDateTime(startupNow)));
        // Same comparison as ShouldRunNow, e.g. 03:29 is not past 03:30 but 03:30 is.
        var pastRunTimeToday = startupNow.Hour > runHour
                               || (startupNow.Hour == runHour && startupNow.Minute >= runMinute);
        if (pastRunTimeToday && !File.Exists(todaysFile))
        {
            var catchupDelayMinutes = _configuration.GetValue<int>("Backup:StartupDelayMinutes", 10);
            if (catchupDelayMinutes > 0)
            {
                // Cancellation during the delay ends the worker before any backup or maintenance.
                try { await Task.Delay(TimeSpan.FromMinutes(catchupDelayMinutes), ct); }
                catch (TaskCanceledException) { return; }
            }
            await TakeBackupAsync(ct);
        }

        // If the file now exists today counts as done; if the startup backup failed, lastRun stays
        // null and the loop retries on the next tick after run time.
        var lastRun = File.Exists(todaysFile)
            ? (DateOnly?)DateOnly.FromDateTime(startupNow)
            : null;

        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(PollInterval, ct); }
            catch (TaskCanceledException) { break; }

            var now = DateTime.Now;
            if (!ShouldRunNow(now, runHour, runMinute, lastRun)) continue;

            // Captured before the backup so a run that crosses midnight is recorded for the day it
            // started.
            var today = DateOnly.FromDateTime(now);
            // TakeBackupAsync swallows backup failures, so lastRun is set even when the backup
            // failed and no retry happens until the next day.
            await TakeBackupAsync(ct);
            lastRun = today;
        }

        _logger.LogInformation("Daily backup worker stopped.");
    }

    /// <summary>
    /// Scope per call keeps the DbContext short-lived instead of living for the worker's lifetime.
    /// </summary>
    private async Task TakeBackupAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var backupService = scope.ServiceProvider.GetRequiredService<IBackupService>();
            await backupService.BackupNowAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Daily backup failed");
        }

        // Maintenance runs even after a failed backup.
        await RunMaintenanceAsync(ct);
    }

    private async Task RunMaintenanceAsync(CancellationToken ct)
    {
        // Bounded planner stats + WAL checkpoint. Resolve the concrete SQLite
        // context (dialect-specific PRAGMAs live here, not on ITenantDbContext).
        // A failure is logged; the backup already happened and tomorrow will retry.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService rather than GetRequiredService: when no SQLite context is registered,
            // maintenance is skipped silently.
            var db = scope.ServiceProvider.GetService<SqliteDbContext>();
            if (db is null) return;
            // analysis_limit caps rows sampled per index so optimize stays short; PASSIVE
            // checkpoint never waits for readers or writers, so it may leave part of the WAL
            // uncheckpointed.
            await db.Database.ExecuteSqlRawAsync(
                "PRAGMA analysis_limit = 400; PRAGMA optimize; PRAGMA wal_checkpoint(PASSIVE);",
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Daily SQLite maintenance failed");
        }
    }

    /// <summary>
    /// True when the polling loop should fire a backup on this tick:
    ///   - wall clock is past RunHour:RunMinute today, and
    ///   - lastRun has never happened OR was on a different calendar day.
    ///
    /// Extracted from ExecuteAsync as internal static so the pure scheduling
    /// math is unit-testable without spinning the worker up.
    /// </summary>
    internal static bool ShouldRunNow(DateTime now, int runHour, int runMinute, DateOnly? lastRun)
    {
        var today = DateOnly.FromDateTime(now);
        // ">=" also blocks a run when lastRun is later than today, e.g. after the clock moves
        // backwards.
        if (lastRun.HasValue && lastRun.Value >= today) return false;
        return now.Hour > runHour || (now.Hour == runHour && now.Minute >= runMinute);
    }
}
