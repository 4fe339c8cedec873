using Alnerio.Domain.KDS.Enums;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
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
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "KDS auto-bump worker error");
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
        }
    }

    private async Task BumpAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SqliteDbContext>();
        var now = DateTime.UtcNow;

        var stations = await db.KdsStations
            .AsNoTracking()
            .Where(s => s.IsActive && s.AutoBumpMinutes != null && s.AutoBumpMinutes > 0)
            .ToListAsync(ct);

        var totalBumped = 0;
        foreach (var station in stations)
        {
            var cutoff = now.AddMinutes(-station.AutoBumpMinutes!.Value);

            var tickets = await db.KdsTickets
                .Include(t => t.OrderLines)
                .Where(t => t.StationId == station.Id &&
                            t.State == KdsTicketState.Ready &&
                            t.ReadyAt != null &&
                            t.ReadyAt <= cutoff)
                .ToListAsync(ct);

            foreach (var ticket in tickets)
            {
                ticket.Advance(null);
                _logger.LogInformation(
                    "Auto-bumped KDS ticket {TicketId} to Served (station {StationId}, AutoBumpMinutes={Minutes})",
                    ticket.Id, station.Id, station.AutoBumpMinutes);
            }

            totalBumped += tickets.Count;
        }

        if (totalBumped > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("KDS auto-bump complete: bumped {Total} tickets", totalBumped);
        }
    }
}
