/*
 * Every 30 seconds, walks each tenant database listed in the provisioning store and advances KDS
 * tickets that have sat in the Ready state longer than their station's auto-bump window.
 * ExecuteAsync runs the timer loop. BumpAllTenantsAsync opens one context per tenant with
 * decrypted credentials and adds up the counts. BumpTenantAsync does the work for one database, so
 * it can be given any TenantDbContext. A failure for one tenant is logged and the sweep moves on
 * to the next tenant, while a failure outside that loop delays the next sweep by one minute.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// Background worker that automatically advances KDS tickets to <see cref="KdsTicketState.Served"/>
/// when a station's <see cref="Domain.KDS.Entities.KdsStation.AutoBumpMinutes"/> threshold is exceeded
/// and the ticket is in the <see cref="KdsTicketState.Ready"/> state. Runs every 30 seconds and
/// iterates all tenant databases, mirroring <see cref="KdsCleanupWorker"/>.
/// </summary>
public sealed class KdsAutoBumpWorker : BackgroundService
{
    /// <summary>
    /// The delay starts after a sweep finishes, so the real period is 30 seconds plus however long
    /// the sweep took.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<KdsAutoBumpWorker> _logger;

    public KdsAutoBumpWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<KdsAutoBumpWorker> logger)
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
                await BumpAllTenantsAsync(ct);
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of the host's token ends the loop; an
                // OperationCanceledException from anywhere else falls through to the general
                // handler below and is retried.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "KDS auto-bump worker error");
                // The pause after an error is one minute instead of the normal interval.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
        }
    }

    private async Task BumpAllTenantsAsync(CancellationToken ct)
    {
        // One scope per sweep, so the provisioning context and the services resolved from it live
        // only for this pass.
        using var scope = _scopeFactory.CreateScope();
        var provisioningDb = scope.ServiceProvider.GetRequiredService<Application.Common.Interfaces.IProvisioningDbContext>();
        var encryption = scope.ServiceProvider.GetRequiredService<Application.Common.Interfaces.ICredentialEncryptionService>();
        var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();

        // If the TenantDatabase section is missing, the default options are used.
        var options = config.GetSection("TenantDatabase").Get<TenantDatabaseOptions>()
            ?? new TenantDatabaseOptions();

        var tenantDbs = await provisioningDb.TenantDatabases
            .AsNoTracking()
            .ToListAsync(ct);

        if (tenantDbs.Count == 0)
            return;

        var totalBumped = 0;

        foreach (var td in tenantDbs)
        {
            try
            {
                // Each tenant's credentials are decrypted with that tenant's own key id; if this
                // throws, only this tenant is skipped.
                var (username, password) = encryption.Decrypt(td.EncryptedCredentials, td.KekId);

                var tenantConnStr =
                    $"Host={td.ServerHost};Port={td.ServerPort};Database={td.DatabaseName};" +
                    $"Username={username};Password={password};" +
                    $"Maximum Pool Size={options.MaxPoolSizePerTenant};Include Error Detail=true";

                // The context is built by hand because each tenant has its own connection string;
                // await using disposes it before the next tenant is opened.
                var dbOptions = new DbContextOptionsBuilder<TenantDbContext>();
                dbOptions.UseNpgsql(tenantConnStr);

                await using var tenantDb = new TenantDbContext(dbOptions.Options);
                var bumped = await BumpTenantAsync(tenantDb, _logger, ct);
                totalBumped += bumped;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to auto-bump KDS tickets for tenant DB {Database}",
                    td.DatabaseName);
            }
        }

        if (totalBumped > 0)
        {
            _logger.LogInformation("KDS auto-bump complete: bumped {Total} tickets", totalBumped);
        }
    }

    /// <remarks>Also run by the desktop's single-database twin over its one database.</remarks>
    public static async Task<int> BumpTenantAsync(TenantDbContext db, ILogger logger, CancellationToken ct)
    {
        // Taken once, so every station in this database is measured against the same instant.
        var now = DateTime.UtcNow;

        // Find stations with auto-bump configured
        var stations = await db.KdsStations
            .AsNoTracking()
            .Where(s => s.IsActive && s.AutoBumpMinutes != null && s.AutoBumpMinutes > 0)
            .ToListAsync(ct);

        if (stations.Count == 0) return 0;

        var totalBumped = 0;

        foreach (var station in stations)
        {
            // The null-forgiving operator holds because the query above keeps only non-null
            // values. For example, with AutoBumpMinutes = 5 and now = 12:00, the cutoff is 11:55:
            // a ticket ready at 11:54 is bumped and one ready at 11:56 is not.
            var cutoff = now.AddMinutes(-station.AutoBumpMinutes!.Value);

            // No AsNoTracking here, so changes made to these tickets are picked up by the single
            // SaveChangesAsync below; OrderLines are loaded with each ticket.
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
                logger.LogInformation(
                    "Auto-bumped KDS ticket {TicketId} to Served (station {StationId}, AutoBumpMinutes={Minutes})",
                    ticket.Id, station.Id, station.AutoBumpMinutes);
            }

            totalBumped += tickets.Count;
        }

        if (totalBumped > 0)
        {
            // One save covers all stations in this database. If it throws, none of this database's
            // bumps are stored and the exception goes to the caller's per-tenant handler.
            await db.SaveChangesAsync(ct);
        }

        return totalBumped;
    }
}
