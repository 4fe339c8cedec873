using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Infrastructure.Workers;

/// <summary>Composition-root helper for the single-database inventory alert worker.</summary>
public static class InventoryAlertRegistration
{
	/// <summary>
	/// Registers <see cref="SingleDatabaseInventoryAlertWorker"/> — the hourly
	/// low-stock + expiry alert scan — as a hosted service.
	/// </summary>
	public static IServiceCollection AddSingleDatabaseInventoryAlerts(this IServiceCollection services)
	{
		// Hosted service lifetime is singleton; the worker resolves scoped contexts per run
		// through its scope factory.
		services.AddHostedService<SingleDatabaseInventoryAlertWorker>();
		return services;
	}
}
