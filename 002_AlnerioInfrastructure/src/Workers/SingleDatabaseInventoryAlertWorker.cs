using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Database;
using Alnerio.Infrastructure.Persistence;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// Single-database inventory alerts. Each hourly run raises low-stock alerts
/// and expiry alerts for the database's tenant, then prunes the rule execution
/// log and retained data and sweeps orphaned sign-in tokens. Runs are skipped
/// while the server is in maintenance.
/// </summary>
public sealed class SingleDatabaseInventoryAlertWorker : BackgroundService
{
	private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan Tick         = TimeSpan.FromHours(1);

	private readonly IServiceScopeFactory                 scopeFactory;
	private readonly IDesktopMaintenanceState             maintenance;
	private readonly ILogger<SingleDatabaseInventoryAlertWorker> logger;

	public SingleDatabaseInventoryAlertWorker(
		IServiceScopeFactory                          scopeFactory,
		IDesktopMaintenanceState                      maintenance,
		ILogger<SingleDatabaseInventoryAlertWorker>   logger)
	{
		this.scopeFactory = scopeFactory;
		this.maintenance  = maintenance;
		this.logger       = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken ct)
	{
		logger.LogInformation("Inventory alert worker started — initial delay {Delay}", InitialDelay);

		try
		{
			// Cancellation in the startup delay returns quietly rather than throwing.
			await Task.Delay(InitialDelay, ct);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		while (!ct.IsCancellationRequested)
		{
			try
			{
				await RunOnceAsync(ct);
				await Task.Delay(Tick, ct);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Inventory alert worker encountered an unexpected error");
				try
				{
					// Cancellation during the error back-off also ends the loop quietly, so
					// shutdown never surfaces as a failure here.
					await Task.Delay(TimeSpan.FromMinutes(5), ct);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// Public so it can be invoked directly for one pass, outside the hourly loop; it owns its own
	/// scope.
	/// </summary>
	public async Task RunOnceAsync(CancellationToken ct)
	{
		// Maintenance/restore must own the single datafile: don't touch the DB.
		if (maintenance.IsInMaintenance)
		{
			logger.LogDebug("Inventory alert worker skipped: server is in maintenance ({Reason})", maintenance.Reason);
			return;
		}

		using var scope          = scopeFactory.CreateScope();
		var       db             = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();

		// The single database holds one tenant; the first settings row supplies its id.
		var tenantId = await db.TenantSettings.AsNoTracking()
				.Select(s => s.TenantId)
				.FirstOrDefaultAsync(ct);

		// No settings row yet means an uninitialised database, so the whole run is skipped.
		if (tenantId == Guid.Empty)
			return;

		await InventoryAlertScanner.RaiseLowStockAsync(db, tenantId, logger, ct);

		// Same hourly cycle: catch batches entering the notification window.
		await InventoryAlertScanner.RaiseExpiryAsync(
			db, tenantId, logger, ct,
			scope.ServiceProvider.GetService<TimeProvider>());

		// Prune rule execution log rows past the retention window.
		var config          = scope.ServiceProvider.GetService<IConfiguration>();
		// A host without configuration passes null, leaving the resolver's default in effect.
		var retentionDays   = RuleExecutionLogRetention.ResolveDays(config?["RuleEngine:ExecutionLogRetentionDays"]);
		await RuleExecutionLogRetention.PruneAsync(db, tenantId, retentionDays, DateTime.UtcNow, logger, ct);

		await Application.Common.Retention.DataRetention
			.PruneAsync(db, tenantId, Application.Common.Retention.DataRetention.Resolve(config),
				DateTime.UtcNow, logger, ct);

		// Orphaned sign-in tokens: periodic sweep, only when a catalog
		// context is available in this host.
		var sweepCatalogDb = scope.ServiceProvider.GetService<ICatalogDbContext>();
		if (sweepCatalogDb is not null)
			await Application.Identity.Services.OrphanSignInCleanup.SweepAsync(
				sweepCatalogDb, db, tenantId, DateTime.UtcNow, logger, ct);
	}
}
