/*
 * Runs one cleanup pass, waits an hour, and repeats until the host stops; each pass opens a fresh
 * DI scope and hands its SQLite context and a cutoff to the static cleanup step of
 * KdsCleanupWorker.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Workers;

/// <summary>
/// Single-database twin of the PostgreSQL KdsCleanupWorker: every hour, served or voided KDS
/// tickets older than 3 days are deleted from the desktop's SQLite database by the PostgreSQL worker's own step.
/// </summary>
public sealed class SqliteKdsCleanupWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    /// <summary>
    /// The cutoff is UtcNow minus this, so a pass at UTC time T passes T minus 72 hours.
    /// </summary>
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(3);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SqliteKdsCleanupWorker> _logger;

    public SqliteKdsCleanupWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<SqliteKdsCleanupWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("KDS cleanup worker started");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await CleanupAsync(ct);
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation during the cleanup or the hourly wait ends the loop without logging
                // an error.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "KDS cleanup worker error");
                // A failed pass is retried after five minutes rather than an hour; this delay is
                // outside the try, so a stop during it ends ExecuteAsync with an exception.
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
            }
        }
    }

    private async Task CleanupAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SqliteDbContext>();
        var cutoff = DateTime.UtcNow.Subtract(RetentionPeriod);

        await Alnerio.Infrastructure.Workers.KdsCleanupWorker.CleanupTenantAsync(db, cutoff, _logger, ct);
    }
}
