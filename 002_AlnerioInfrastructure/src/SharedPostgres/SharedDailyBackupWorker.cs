using Alnerio.Application.Backup;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// Hidden background service that takes a full-set shared-database backup once a
/// day, so the user does not have to remember to take one.
///
/// Schedule: a designated local time, read from configuration
/// (<c>Backup:RunHour</c> / <c>Backup:RunMinute</c>, default 03:30). On startup,
/// if no backup has been taken for today yet and the designated time has already
/// passed, a catch-up backup runs immediately (so a machine that was off or the
/// service stopped over the scheduled minute still gets today's backup). After
/// that the worker polls every 15 minutes and runs once per day when the clock
/// crosses the designated minute.
/// </summary>
public sealed class SharedDailyBackupWorker : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SharedDailyBackupWorker> _logger;

    public SharedDailyBackupWorker(
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        ILogger<SharedDailyBackupWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Read once at startup, so schedule changes take effect only after a restart. Values are
        // compared directly against the clock hour and minute and are not range-checked.
        var runHour = _configuration.GetValue("Backup:RunHour", 3);
        var runMinute = _configuration.GetValue("Backup:RunMinute", 30);

        _logger.LogInformation("Shared daily backup worker started (schedule {Hour:D2}:{Minute:D2} local).",
            runHour, runMinute);

        // Seeded from existing backups so a restart on a day that already has one does not back up
        // again.
        var lastRun = LatestBackupDate();

        // Catch-up: if no backup exists for today and the designated time has
        // already passed, run immediately.
        var now = DateTime.Now;
        if (ShouldRunNow(now, runHour, runMinute, lastRun))
        {
            await TakeBackupAsync(ct);
            // Marked as done even if the backup failed, because TakeBackupAsync swallows errors; a
            // failed day is not retried until tomorrow.
            lastRun = DateOnly.FromDateTime(now);
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With a 15-minute poll the backup can start up to 15 minutes after the designated
                // minute, never before it.
                await Task.Delay(PollInterval, ct);
            }
            catch (TaskCanceledException)
            {
                // Shutdown cancels the delay; leaving the loop here lets the stop message be
                // logged instead of the exception surfacing.
                break;
            }

            now = DateTime.Now;
            if (ShouldRunNow(now, runHour, runMinute, lastRun))
            {
                await TakeBackupAsync(ct);
                // Uses the date of the poll that started the run, so a backup that runs past
                // midnight does not skip the next day.
                lastRun = DateOnly.FromDateTime(now);
            }
        }

        _logger.LogInformation("Shared daily backup worker stopped.");
    }

    /// <summary>
    /// True when the clock is at or past the designated time and no backup has
    /// been taken yet today (based on <paramref name="lastRun"/>, the date of the
    /// most recent successful backup).
    ///
    /// Logic:
    /// - If <paramref name="lastRun"/> is null (no backup recorded), we should run only if the current time has passed today's designated HH:mm.
    /// - If <paramref name="lastRun"/> is today (or later, handled by the date comparison), do not run again regardless of time of day.
    /// - Otherwise, run only if the current time has passed the designated time, ensuring the backup only runs once per day at or after the set hour and minute.
    /// </summary>
    internal static bool ShouldRunNow(DateTime now, int runHour, int runMinute, DateOnly? lastRun)
    {
        var today = DateOnly.FromDateTime(now);
        // A lastRun later than today, for example after the clock moved backwards, also suppresses
        // the run.
        if (lastRun is { } l && l >= today) return false;
        // Example with the 03:30 default: 03:29 is false, and both 03:30 and 04:00 are true.
        return now.Hour > runHour || (now.Hour == runHour && now.Minute >= runMinute);
    }

    /// <summary>The most recent backup's date, or null if none exist.</summary>
    private DateOnly? LatestBackupDate()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IBackupService>();
            var backups = svc.ListBackups();
            // The newest backup date decides the result, so an older backup can never make today
            // look done.
            return backups.Count > 0 ? backups.Max(b => b.Date) : null;
        }
        catch (Exception ex)
        {
            // If listing fails, assuming none can cause one extra catch-up backup, but it never
            // blocks the worker from starting.
            _logger.LogWarning(ex, "Could not read existing backups on startup; assuming none.");
            return null;
        }
    }

    private async Task TakeBackupAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IBackupService>();
            var bk = await svc.BackupNowAsync(ct);
            if (bk is not null)
                _logger.LogInformation("Shared backup completed: set {Set} ({Size} bytes).",
                    bk.FileName, bk.SizeBytes);
        }
        catch (Exception ex)
        {
            // All failures are caught so one bad backup does not stop the hosted service or future
            // runs.
            _logger.LogError(ex, "Shared daily backup failed.");
        }
    }
}
