/*
 * Runs one bump pass, waits, and repeats until the host stops; each pass opens a fresh DI scope,
 * hands its SQLite context to the static bump step of KdsAutoBumpWorker and logs only a positive
 * count.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Workers;

/// <summary>
/// Single-database twin of the PostgreSQL KdsAutoBumpWorker: every 30 seconds, tickets that have
/// been Ready longer than their station's AutoBumpMinutes are advanced to Served in the desktop's
/// one SQLite database.
/// </summary>
public sealed class SqliteKdsAutoBumpWorker : BackgroundService
{
    /// <summary>
    /// Timed from the end of a pass, so passes are at least 30 seconds apart, and further apart
    /// when a bump is slow.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SqliteKdsAutoBumpWorker> _logger;

    public SqliteKdsAutoBumpWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<SqliteKdsAutoBumpWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("KDS auto-bump worker started");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await BumpAsync(ct);
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation in the bump or in the delay ends the loop quietly; a cancellation
                // while the token is still live goes to the general handler below.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "KDS auto-bump worker error");
                // After a failure the wait is one minute; this delay sits outside the try, so a
                // stop during it ends ExecuteAsync with an exception rather than by break.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
        }
    }

    private async Task BumpAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SqliteDbContext>();
        var totalBumped = await Alnerio.Infrastructure.Workers.KdsAutoBumpWorker.BumpTenantAsync(db, _logger, ct);
        if (totalBumped > 0)
        {
            _logger.LogInformation("KDS auto-bump complete: bumped {Total} tickets", totalBumped);
        }
    }
}
