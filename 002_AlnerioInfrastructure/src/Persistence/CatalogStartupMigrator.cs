using Alnerio.Infrastructure.SharedPostgres;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Brings the catalog database up to date at API startup —
/// Database:MigrateCatalogOnStartup, on by default.
/// </summary>
public static class CatalogStartupMigrator
{
    public const string EnabledKey = "Database:MigrateCatalogOnStartup";
    public const string MigratorConnectionStringKey = "ConnectionStrings:CatalogMigrator";

    /// <summary>
    /// The connection string startup migrations run against: the dedicated
    /// migrator role when configured, otherwise the runtime connection.
    /// </summary>
    public static string MigrationConnectionString(IConfiguration config, string runtimeConnectionString)
    {
        var migrator = config[MigratorConnectionStringKey];
        // Whitespace-only values count as unset and fall back to the runtime connection.
        return string.IsNullOrWhiteSpace(migrator) ? runtimeConnectionString : migrator;
    }

    /// <summary>
    /// Applies pending catalog migrations. Off switch honoured; serialized under
    /// a Postgres advisory lock so concurrent runs never collide — the winner
    /// migrates, the rest find nothing pending. A failed migration rethrows.
    /// </summary>
    public static async Task<int> MigrateAsync(
        IServiceProvider services, ILogger logger, CancellationToken ct = default)
    {
        var config = services.GetRequiredService<IConfiguration>();
        // Missing key defaults to true, so migration runs unless explicitly set to false.
        if (!config.GetValue(EnabledKey, true))
        {
            logger.LogInformation("Catalog startup migration is off ({Key} = false)", EnabledKey);
            return 0;
        }

        using var scope = services.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<CatalogDbContext>();

        var catalogConnection = catalog.Database.GetConnectionString()
            ?? throw new InvalidOperationException("The catalog database has no connection string.");
        var migrationConnection = MigrationConnectionString(config, catalogConnection);
        // Reference comparison works because the helper returns the very same runtime string
        // instance when no migrator string is configured.
        if (!ReferenceEquals(migrationConnection, catalogConnection))
        {
            catalog.Database.SetConnectionString(migrationConnection);
            logger.LogInformation("Catalog startup migration runs as the migrator role ({Key})",
                MigratorConnectionStringKey);
        }

        try
        {
            // Lock is taken on the migration connection and held until disposal at the end of this
            // block, so pending migrations are read and applied by one process at a time.
            await using var gate = await PostgresAdvisoryLock.AcquireAsync(
                migrationConnection, 5566812267125951815L, ct);

            // Checked after the lock, so a process that waited sees the winner's migrations
            // already applied and returns 0.
            var pending = (await catalog.Database.GetPendingMigrationsAsync(ct)).ToList();
            if (pending.Count == 0)
            {
                logger.LogInformation("Catalog database is up to date");
                return 0;
            }

            logger.LogInformation("Migrating the catalog database: {Count} pending migration(s) ({Migrations})",
                pending.Count, string.Join(", ", pending));
            await catalog.Database.MigrateAsync(ct);
            logger.LogInformation("Catalog database migrated ({Count} migration(s) applied)", pending.Count);
            return pending.Count;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogCritical(ex, "The catalog database could not be migrated; the API will not start against it");
            throw;
        }
    }
}
