/*
 * Raises expiry alerts across every tenant database listed in the provisioning store, once shortly
 * after startup and then daily. Each run opens a fresh DI scope and loads the tenant database
 * rows. For each row it decrypts the credentials, builds a short-lived PostgreSQL TenantDbContext
 * and passes it to InventoryAlertScanner.RaiseExpiryAsync. A failing tenant is logged and skipped.
 * A failure of a whole run is followed by a five-minute pause before the loop retries.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// Daily background service that raises expiry alerts for all tenants.
/// Runs once shortly after startup, then every 24 hours.
/// </summary>
public sealed class ExpiryAlertWorker : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ExpiryAlertWorker> _logger;

    public ExpiryAlertWorker(IServiceScopeFactory scopeFactory, ILogger<ExpiryAlertWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Expiry alert worker started — initial delay {Delay}", InitialDelay);
        await Task.Delay(InitialDelay, ct);

        // Each pass sleeps only after a run finishes, so the gap between run starts is 24 hours
        // plus the run's duration.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ProcessAllTenantsAsync(ct);
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Expiry alert worker encountered an unexpected error");
                // Back off for 5 minutes before retrying on unexpected errors
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
            }
        }
    }

    private async Task ProcessAllTenantsAsync(CancellationToken ct)
    {
        // Scoped services are resolved per run and released when the scope is disposed at the
        // method's end.
        using var scope = _scopeFactory.CreateScope();

        var provisioningDb = scope.ServiceProvider.GetRequiredService<IProvisioningDbContext>();
        var encryption = scope.ServiceProvider.GetRequiredService<ICredentialEncryptionService>();
        var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();
        // A missing TenantDatabase section yields default options rather than null.
        var tenantDbOptions = config.GetSection("TenantDatabase").Get<TenantDatabaseOptions>()
            ?? new TenantDatabaseOptions();

        var tenantDatabases = await provisioningDb.TenantDatabases.AsNoTracking().ToListAsync(ct);

        // An empty tenant list ends the run without logging.
        if (tenantDatabases.Count == 0) return;

        int tenantsAlerted = 0;

        foreach (var td in tenantDatabases)
        {
            try
            {
                // A decryption or connection failure here is caught below and affects only this
                // tenant.
                var (username, password) = encryption.Decrypt(td.EncryptedCredentials, td.KekId);
                var cs = $"Host={td.ServerHost};Port={td.ServerPort};Database={td.DatabaseName};" +
                         $"Username={username};Password={password};" +
                         $"Maximum Pool Size={tenantDbOptions.MaxPoolSizePerTenant};Include Error Detail=true";

                var optionsBuilder = new DbContextOptionsBuilder<TenantDbContext>();
                optionsBuilder.UseNpgsql(cs);
                // The context is created by hand rather than from DI, so the finally block must
                // dispose it.
                var tenantDb = new TenantDbContext(optionsBuilder.Options);

                try
                {
                    var ok = await InventoryAlertScanner.RaiseExpiryAsync(tenantDb, td.TenantId, _logger, ct);
                    // Only tenants for which the scanner returns true are counted.
                    if (ok) tenantsAlerted++;
                }
                finally
                {
                    await tenantDb.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process expiry alerts for tenant DB {Database}", td.DatabaseName);
            }
        }

        // A run that alerts no tenant logs nothing.
        if (tenantsAlerted > 0)
            _logger.LogInformation("Expiry alert run complete: sent alerts for {Count} tenant(s)", tenantsAlerted);
    }
}
