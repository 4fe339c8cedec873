/*
 * Every hour, deletes KDS tickets in the Served or Voided state whose CreatedAt is more than three
 * days old, in each tenant database listed in the provisioning store. CleanupAllTenantsAsync
 * resolves the tenant list and credentials, opens one context per tenant and passes it to
 * CleanupTenantAsync. CleanupTenantAsync issues set-based deletes in capped batches and returns
 * how many rows were removed. Failures for one tenant are logged and skipped, and a failure of the
 * whole sweep pushes the next attempt out by five minutes.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// Background worker that deletes served or cancelled KDS tickets older than 3 days.
/// Runs every hour and iterates all tenant databases via bulk DELETE (no change tracking).
/// </summary>
public sealed class KdsCleanupWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(3);
    /// <summary>
    /// Limits the rows removed by one DELETE statement; CleanupTenantAsync repeats until a batch
    /// comes back short.
    /// </summary>
    private const int BatchSize = 500;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<KdsCleanupWorker> _logger;

    public KdsCleanupWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<KdsCleanupWorker> logger)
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
                await CleanupAllTenantsAsync(ct);
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of the host's token ends the loop; any other
                // OperationCanceledException is handled as an ordinary error.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "KDS cleanup worker error");
                // The pause after an error is five minutes instead of an hour.
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
            }
        }
    }

    private async Task CleanupAllTenantsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var provisioningDb = scope.ServiceProvider.GetRequiredService<Application.Common.Interfaces.IProvisioningDbContext>();
        var encryption = scope.ServiceProvider.GetRequiredService<Application.Common.Interfaces.ICredentialEncryptionService>();
        var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();

        var options = config.GetSection("TenantDatabase").Get<TenantDatabaseOptions>()
            ?? new TenantDatabaseOptions();

        var tenantDbs = await provisioningDb.TenantDatabases
            .AsNoTracking()
            .ToListAsync(ct);

        if (tenantDbs.Count == 0)
            return;

        // Computed once per sweep and shared by every tenant. For example, a sweep starting at
        // 09:00 removes eligible tickets created before 09:00 three days earlier.
        var cutoff = DateTime.UtcNow.Subtract(RetentionPeriod);
        var totalDeleted = 0;

        foreach (var td in tenantDbs)
        {
            try
            {
                // Credentials are decrypted per tenant with that tenant's key id; a failure here
                // skips only this tenant.
                var (username, password) = encryption.Decrypt(td.EncryptedCredentials, td.KekId);

                var tenantConnStr =
                    $"Host={td.ServerHost};Port={td.ServerPort};Database={td.DatabaseName};" +
                    $"Username={username};Password={password};" +
                    $"Maximum Pool Size={options.MaxPoolSizePerTenant};Include Error Detail=true";

                var dbOptions = new DbContextOptionsBuilder<TenantDbContext>();
                dbOptions.UseNpgsql(tenantConnStr);

                // The context is built by hand for each tenant's own connection string and
                // disposed before the next tenant.
                await using var tenantDb = new TenantDbContext(dbOptions.Options);
                var deleted = await CleanupTenantAsync(tenantDb, cutoff, _logger, ct);
                totalDeleted += deleted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clean up KDS tickets for tenant DB {Database}",
                    td.DatabaseName);
            }
        }

        if (totalDeleted > 0)
        {
            // Count is the number of tenants listed, including any that failed above.
            _logger.LogInformation(
                "KDS cleanup complete: deleted {Total} old tickets across {Count} tenant(s)",
                totalDeleted, tenantDbs.Count);
        }
    }

    /// <remarks>Also run by the desktop's single-database twin over its one database.</remarks>
    public static async Task<int> CleanupTenantAsync(TenantDbContext db, DateTime cutoff, ILogger logger, CancellationToken ct)
    {
        // The cutoff comes from the caller, so this method applies no retention period of its own.
        var totalDeleted = 0;

        // Delete Served/Voided tickets older than 3 days in batches of 500
        int deleted;
        // Repeats only while a batch is full. With 1,200 matching rows the passes delete 500, 500
        // and 200, then stop. With exactly 500, a second pass deletes 0 and stops.
        do
        {
            // ExecuteDeleteAsync runs in the database without loading entities, so no
            // SaveChangesAsync is needed and the change tracker is not involved.
            deleted = await db.KdsTickets
                .Where(kt =>
                    (kt.State == KdsTicketState.Served || kt.State == KdsTicketState.Voided) &&
                    kt.CreatedAt < cutoff)
                .Take(BatchSize)
                .ExecuteDeleteAsync(ct);

            totalDeleted += deleted;

            if (deleted > 0)
            {
                logger.LogInformation(
                    "Cleaned up {Count} old KDS tickets",
                    deleted);
            }
        } while (deleted == BatchSize && !ct.IsCancellationRequested);

        return totalDeleted;
    }
}
