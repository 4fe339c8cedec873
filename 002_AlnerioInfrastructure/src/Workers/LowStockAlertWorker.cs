using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// Periodically visits every tenant database. For each one it raises low-stock
/// alerts, prunes the rule execution log and retained data, and sweeps orphaned
/// sign-in tokens.
///
/// Runs on its own scope because hosted services are singletons but the
/// database contexts are scoped.
/// </summary>
public sealed class LowStockAlertWorker : BackgroundService
{
	/// <summary>
	/// First run waits two minutes after host start, then every four hours; a failed cycle retries
	/// after five minutes instead.
	/// </summary>
	private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan Interval     = TimeSpan.FromHours(4);

	private readonly IServiceScopeFactory           scopeFactory;
	private readonly ILogger<LowStockAlertWorker>   logger;

	public LowStockAlertWorker(IServiceScopeFactory scopeFactory, ILogger<LowStockAlertWorker> logger)
	{
		this.scopeFactory = scopeFactory;
		this.logger       = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken ct)
	{
		logger.LogInformation("Low-stock alert worker started — initial delay {Delay}", InitialDelay);

		// Cancellation during this delay throws out of ExecuteAsync before the loop's handler, so
		// shutdown in the first two minutes ends the service by exception.
		await Task.Delay(InitialDelay, ct);

		while (!ct.IsCancellationRequested)
		{
			try
			{
				await ProcessAllTenantsAsync(ct);
				// The interval delay sits inside the try, so a cancelled wait is caught by the
				// filtered handler and ends the loop quietly.
				await Task.Delay(Interval, ct);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Low-stock alert worker encountered an unexpected error");
				// Cancellation here escapes the method, unlike the interval wait.
				await Task.Delay(TimeSpan.FromMinutes(5), ct);
			}
		}
	}

	private async Task ProcessAllTenantsAsync(CancellationToken ct)
	{
		// One scope per cycle: the catalog context and decryption service live only for this run.
		using var scope = scopeFactory.CreateScope();
		var catalogDb     = scope.ServiceProvider.GetRequiredService<IProvisioningDbContext>();
		var encryption    = scope.ServiceProvider.GetRequiredService<ICredentialEncryptionService>();
		var config        = scope.ServiceProvider.GetRequiredService<IConfiguration>();
		var options       = config.GetSection("TenantDatabase").Get<TenantDatabaseOptions>()
		                 ?? new TenantDatabaseOptions();

		var tenants = await catalogDb.TenantDatabases
			.AsNoTracking()
			.ToListAsync(ct);

		// No tenants means no prunes or sweeps either; everything below is per tenant.
		if (tenants.Count == 0) return;

		int tenantsAlerted = 0;

		// Resolved once: the per-tenant execution-log prune below runs on the
		// same cycle, right after the scan. A per-tenant failure anywhere in the
		// chain (decrypt, connect, prune) is caught by the loop's try/catch and
		// skips that tenant.
		int retentionDays = Application.Automation.Services.RuleExecutionLogRetention
			.ResolveDays(config["RuleEngine:ExecutionLogRetentionDays"]);

		// Resolved once alongside retentionDays; the sweep below runs on the same
		// 4h cycle, bounded per tenant by the same per-tenant try/catch.
		var dataRetention = Application.Common.Retention.DataRetention.Resolve(config);

		foreach (var td in tenants)
		{
			try
			{
				// Credentials are decrypted fresh each cycle with the key id stored beside them,
				// so tenants can sit under different keys.
				var (username, password) = encryption.Decrypt(td.EncryptedCredentials, td.KekId);
				var connString =
					$"Host={td.ServerHost};Port={td.ServerPort};Database={td.DatabaseName};" +
					$"Username={username};Password={password};" +
					$"Maximum Pool Size={options.MaxPoolSizePerTenant};Include Error Detail=true";

				// A context is built per tenant from its own connection string; the pool size
				// option caps connections per tenant database.
				var opts = new DbContextOptionsBuilder<TenantDbContext>();
				opts.UseNpgsql(connString);

				await using var tenantDb = new TenantDbContext(opts.Options);

				// Only tenants where the scan reports alerts raised are counted; prunes run
				// regardless.
				if (await InventoryAlertScanner.RaiseLowStockAsync(tenantDb, td.TenantId, logger, ct))
					tenantsAlerted++;

				// Prune this tenant's rule execution log on the same cycle.
				await Application.Automation.Services.RuleExecutionLogRetention
					.PruneAsync(tenantDb, td.TenantId, retentionDays, DateTime.UtcNow, logger, ct);

				await Application.Common.Retention.DataRetention
					.PruneAsync(tenantDb, td.TenantId, dataRetention, DateTime.UtcNow, logger, ct);

				// Catalog/tenant pair tenant-scoped sweep — bounded per tenant
				// by the per-tenant try/catch above, like the two prunes.
				await Application.Identity.Services.OrphanSignInCleanup
					.SweepAsync(scope.ServiceProvider.GetRequiredService<ICatalogDbContext>(), tenantDb, td.TenantId, DateTime.UtcNow, logger, ct);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to process low-stock alerts for tenant DB {Database}", td.DatabaseName);
			}
		}

		// Cycles where no tenant raised alerts log nothing at information level.
		if (tenantsAlerted > 0)
			logger.LogInformation("Low-stock alert run complete: sent alerts for {Count} tenant(s)", tenantsAlerted);
	}
}
