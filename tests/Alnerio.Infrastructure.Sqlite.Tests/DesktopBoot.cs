/*
 * Builds a throwaway desktop install for the SQLite tests and runs its start-up sequence.
 * BuildServices registers the application over this install's database path with a given backup
 * retention. BootAsync applies any staged restore before any context opens the file. It then
 * builds and upgrades the tenant schema, ensures the catalog tables, and seeds. Dispose clears the
 * SQLite connection pools before it deletes the folder, so pooled handles do not keep files open.
 */
using Alnerio.Application.Backup;
using Alnerio.Application;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Alnerio.Infrastructure.Sqlite.Seeding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Infrastructure.Sqlite.Tests;

/// <summary>
/// A desktop install under a temp folder (root/data/pos.db, backups beside it) and the Local boot
/// steps in the program's order: restore-on-boot, tenant schema, catalog tables, first-run seed.
/// </summary>
public sealed class DesktopBoot : IDisposable
{
    /// <summary>
    /// The GUID in the folder name gives each instance its own install, so tests do not share
    /// database files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "alnerio-sqlite-" + Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Root, "data", "pos.db");
    public string BackupDir => Path.Combine(Root, "data", "backups");

    public DesktopBoot() => Directory.CreateDirectory(Path.Combine(Root, "data"));

    /// <summary>The desktop registration; <paramref name="configure"/> adds what a caller's program registers on top.</summary>
    public ServiceProvider BuildServices(int retentionDays = 30, Action<IServiceCollection>? configure = null)
    {
        // These are the keys the registrations below read. In-memory configuration holds strings,
        // so the retention is passed through ToString.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DbPath"] = DbPath,
            ["Backup:RetentionDays"] = retentionDays.ToString(),
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddLogging();
        services.AddApplication();
        services.AddScoped<ICurrentTenantService, CurrentTenantService>();
        services.AddSingleton<DesktopFirstRunFlag>();
        services.AddSqliteInfrastructure(DbPath);
        // This runs after the default registrations, so a caller's service takes precedence when a
        // single instance is resolved.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>One program start: returns the restore outcome (null when no restore was staged).</summary>
    public async Task<RestoreOutcome?> BootAsync(IServiceProvider services)
    {
        var log = NullLogger.Instance;
        // The restore runs before any DbContext is resolved, so a staged backup can replace the
        // file before a connection opens it.
        var restored = RestoreOnBoot.Run(services.GetRequiredService<RestoreMarker>(), DbPath, BackupDir, DateTime.UtcNow, log);

        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SqliteDbContext>();
            // EnsureCreated builds the schema when the file has none, and the upgrader then runs
            // over whatever schema exists.
            await db.Database.EnsureCreatedAsync();
            await SqliteSchemaUpgrader.UpgradeAsync(db, log);
            await scope.ServiceProvider.GetRequiredService<DesktopCatalogDbContext>().EnsureCatalogTablesAsync();
        }
        await DesktopSeeder.SeedAsync(services, log, allowDevSeed: false);
        return restored;
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException leaves the folder in place rather than failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
