/*
 * Walks the shared schema upgrade path. After a normal first setup, the manifest's SchemaVersion
 * is lowered to 24. An upgrade attempt while the first server holds the lease returns
 * AnotherServerActive. Once the lease is released, a rejoin reports MigrationRequired. An upgrade
 * with a backup then writes a backup set, raises the version to 25 and leaves ActiveServerId null.
 * A further call reports AlreadyCurrent, and the finally block deletes the backup folder.
 */
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.SharedPostgres;
using Alnerio.Infrastructure.SharedPostgres.Backup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Alnerio.Infrastructure.Tests;

[Collection("postgres")]
public sealed class SharedUpgradeTests(PostgresFixture pg)
{
    [Fact]
    public async Task An_older_shared_schema_boots_into_maintenance_and_upgrades_under_the_lease()
    {
        var cs = pg.CreateDatabase();
        var initializer = new SharedPostgresInitializer(new SharedTenantSeeder(), new SharedDatabaseCompatibilityService(), () => DateTime.UtcNow);
        // A local function, so each boot gets a new ServerId over the same database.
        SharedInitializationRequest Request() => new() { MigratorConnectionString = cs, RuntimeConnectionString = cs, ServerId = Guid.NewGuid() };
        var first = await new SharedBootOrchestrator(initializer, () => DateTime.UtcNow).BootAsync(Request(), SharedSetupIntent.NewInstallation);
        Assert.True(first.Ready);
        // Version 24 is one below the 25 checked after the upgrade, so the schema now reads as
        // older than the code expects.
        await PostgresFixture.ExecAsync(cs, "UPDATE shared_installation_manifest SET \"SchemaVersion\" = 24");

        var backups = Path.Combine(Path.GetTempPath(), "alnerio-upgrade-" + Guid.NewGuid().ToString("N"));
        // The runtime state starts in maintenance and carries the first boot's installation and
        // tenant ids; backup sets go under the temp folder.
        var service = new SharedUpgradeService(initializer,
            new SharedPostgresOptions { RuntimeConnectionString = cs, MigratorConnectionString = cs },
            new SharedRuntimeState { IsInMaintenance = true, InstallationId = first.InstallationId, TenantId = first.TenantId },
            new PgDumpBackupTool(), backups, Guid.NewGuid(), () => DateTime.UtcNow, NullLogger<SharedUpgradeService>.Instance);
        try
        {
            // The first server still holds the lease.
            Assert.Equal(SharedUpgradeOutcome.AnotherServerActive, (await service.UpgradeAsync(proceedWithoutBackup: true)).Outcome);
            await using (var catalog = PostgresFixture.Catalog(cs))
                await new SharedServerLeaseService(new SharedInstallationRepository(catalog)).ReleaseAsync(first.Lease!, DateTime.UtcNow);

            var rejoin = await new SharedBootOrchestrator(initializer, () => DateTime.UtcNow).BootAsync(Request(), SharedSetupIntent.JoinExisting);
            // The rejoin boots without upgrading and reports MigrationRequired, because of the
            // lowered version.
            Assert.Equal(SharedInitializationOutcome.MigrationRequired, rejoin.Initialization.Outcome);

            // With proceedWithoutBackup false, the upgrade writes a backup set, and the set's id
            // names a folder under the backups path.
            var upgraded = await service.UpgradeAsync(proceedWithoutBackup: false);
            Assert.Equal(SharedUpgradeOutcome.Upgraded, upgraded.Outcome);
            Assert.True(Directory.Exists(Path.Combine(backups, upgraded.BackupSetId!)));
            await using (var catalog = PostgresFixture.Catalog(cs))
            {
                // AsNoTracking reads the row afresh; a null ActiveServerId shows that no server is
                // left recorded as active after the upgrade.
                var manifest = await catalog.SharedInstallationManifests.AsNoTracking().SingleAsync();
                Assert.Equal(25, manifest.SchemaVersion);
                Assert.Null(manifest.ActiveServerId);
            }
            // Run again at the current version, the upgrade reports AlreadyCurrent.
            Assert.Equal(SharedUpgradeOutcome.AlreadyCurrent, (await service.UpgradeAsync(proceedWithoutBackup: true)).Outcome);
        }
        finally
        {
            if (Directory.Exists(backups)) Directory.Delete(backups, recursive: true);
        }
    }
}
