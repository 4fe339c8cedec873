/*
 * Tests the desktop SQLite database end to end through DesktopBoot. A first boot must produce one
 * seeded tenant with its reference data and a working repository write. A second boot must leave
 * every table's row count unchanged. Another test takes a backup, checks that it verifies and that
 * old files are pruned, stages a restore, and checks that the next boot undoes a later change. A
 * third test shows that two scopes saving the same row conflict. RowCountsAsync reads the counts
 * straight from the file.
 */
using Alnerio.Application.Backup;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Shifts;
using Alnerio.Infrastructure.Sqlite.Backup;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Infrastructure.Sqlite.Tests;

public class DesktopDatabaseTests
{
    [Fact]
    public async Task Fresh_data_folder_gets_whole_seeded_database_and_second_boot_changes_nothing()
    {
        using var install = new DesktopBoot();
        // The first container is disposed when this block ends, before a second container is built
        // over the same file.
        await using (var services = install.BuildServices())
        {
            await install.BootAsync(services);

            using var scope = services.CreateScope();
            var catalog = scope.ServiceProvider.GetRequiredService<DesktopCatalogDbContext>();
            // SingleAsync throws unless seeding created exactly one user; that owner must still be
            // inactive after a first run.
            var owner = await catalog.Users.SingleAsync();
            Assert.Equal("pending-owner@setup.local", owner.Email);
            Assert.False(owner.IsActive);
            var tenantId = (await catalog.Tenants.SingleAsync()).Id;

            // The tenant database's single metadata row must carry the catalog tenant's id, which
            // ties the two contexts together.
            var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
            Assert.Equal(tenantId, (await db.TenantMetadata.SingleAsync()).TenantId);
            var branchId = (await db.Branches.SingleAsync()).Id;
            Assert.True(await db.TicketTypes.AnyAsync());
            Assert.True(await db.Departments.AnyAsync());
            Assert.True(await db.TicketStateDefinitions.AnyAsync());
            Assert.True(await db.PaymentMethods.AnyAsync());
            Assert.True(await db.PrintTemplates.AnyAsync());
            Assert.True(await db.TenantSettings.AnyAsync());

            // Written and read back through the desktop repositories.
            var uomId = (await db.UnitsOfMeasurement.FirstAsync()).Id;
            var items = scope.ServiceProvider.GetRequiredService<IInventoryItemRepository>();
            items.Add(InventoryItem.Create(tenantId, "RM-TEST", "اختبار", "Test", "Stocked", "Basic", uomId, "WeightedAverage", Guid.NewGuid()));
            // The repository and ITenantDbContext are resolved from the same scope, so saving
            // through the context stores the repository's addition.
            await db.SaveChangesAsync();
            Assert.Equal("Test", (await items.GetBySkuAsync("RM-TEST"))!.NameEn);
            Assert.Empty(await scope.ServiceProvider.GetRequiredService<IShiftRepository>().ListOpenShiftsForBranchAsync(branchId));
        }

        // The counts are taken after the first container is gone, so they only stay equal if the
        // second boot seeds nothing new.
        var before = await RowCountsAsync(install.DbPath);
        await using (var services = install.BuildServices())
            await install.BootAsync(services);
        Assert.Equal(before, await RowCountsAsync(install.DbPath));
    }

    [Fact]
    public async Task Backup_is_verified_pruned_by_retention_and_restored_at_next_boot()
    {
        using var install = new DesktopBoot();
        await using var services = install.BuildServices(retentionDays: 2);
        await install.BootAsync(services);

        Directory.CreateDirectory(install.BackupDir);
        // Three older-named files sit in the backup folder; after the backup, only the last of
        // them and the new file may remain.
        foreach (var old in new[] { "pos-20200101.db", "pos-20200102.db", "pos-20200103.db" })
            File.WriteAllText(Path.Combine(install.BackupDir, old), "old");

        BackupInfo backup;
        using (var scope = services.CreateScope())
            backup = await scope.ServiceProvider.GetRequiredService<IBackupService>().BackupNowAsync(CancellationToken.None);

        var backupPath = Path.Combine(install.BackupDir, backup.FileName);
        // The new file itself must pass the SQLite verifier before the listing is checked.
        Assert.True(new SqliteBackupVerifier().Verify(backupPath));
        Assert.Equal(new[] { "pos-20200103.db", backup.FileName }.Order(),
            Directory.GetFiles(install.BackupDir, "pos-*.db").Select(Path.GetFileName).Order());

        // A change after the backup is undone by the restore staged for the next boot.
        using (var scope = services.CreateScope())
        {
            var catalog = scope.ServiceProvider.GetRequiredService<DesktopCatalogDbContext>();
            (await catalog.Tenants.SingleAsync()).Name = "changed after backup";
            await catalog.SaveChangesAsync();
        }
        // Writing the marker with the backup path stages the restore. Clearing the pools leaves no
        // pooled connection on the file the next boot replaces.
        services.GetRequiredService<RestoreMarker>().Write(backupPath);
        SqliteConnection.ClearAllPools();

        await using var next = install.BuildServices(retentionDays: 2);
        var outcome = await install.BootAsync(next);

        Assert.True(outcome!.Restored);
        // The boot consumes the marker, so a later start will not restore again.
        Assert.False(next.GetRequiredService<RestoreMarker>().IsPresent);
        using (var scope = next.CreateScope())
            Assert.Equal(string.Empty, (await scope.ServiceProvider.GetRequiredService<DesktopCatalogDbContext>().Tenants.SingleAsync()).Name);
    }

    [Fact]
    public async Task Concurrent_update_of_the_same_row_is_refused()
    {
        using var install = new DesktopBoot();
        await using var services = install.BuildServices();
        await install.BootAsync(services);

        Guid itemId;
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
            var tenantId = (await db.TenantMetadata.SingleAsync()).TenantId;
            var item = InventoryItem.Create(tenantId, "RM-RACE", "سباق", "Race", "Stocked", "Basic",
                (await db.UnitsOfMeasurement.FirstAsync()).Id, "WeightedAverage", Guid.NewGuid());
            db.InventoryItems.Add(item);
            await db.SaveChangesAsync();
            itemId = item.Id;
        }

        // Two scopes give two separate contexts, each tracking its own copy of the same row.
        using var first = services.CreateScope();
        using var second = services.CreateScope();
        var firstDb = first.ServiceProvider.GetRequiredService<ITenantDbContext>();
        var secondDb = second.ServiceProvider.GetRequiredService<ITenantDbContext>();
        var mine = await firstDb.InventoryItems.SingleAsync(i => i.Id == itemId);
        var theirs = await secondDb.InventoryItems.SingleAsync(i => i.Id == itemId);

        theirs.Deactivate();
        // The second context saves first, so the row in the file no longer matches what the first
        // context loaded.
        await secondDb.SaveChangesAsync();
        mine.ChangeCostingMethod("FIFO");
        // EF Core throws this when an update matches no row as expected, so the stale first
        // context is refused instead of overwriting.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => firstDb.SaveChangesAsync());
    }

    /// <summary>Every table's row count, from the file itself.</summary>
    private static async Task<Dictionary<string, long>> RowCountsAsync(string dbPath)
    {
        var counts = new Dictionary<string, long>();
        // Pooling=False makes disposing this connection actually close the file, instead of
        // leaving a pooled handle across boots.
        await using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        await conn.OpenAsync();
        var tables = new List<string>();
        await using (var cmd = conn.CreateCommand())
        {
            // Tables with the sqlite_ prefix are SQLite's own bookkeeping and are left out of the
            // counts.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) tables.Add(reader.GetString(0));
        }
        foreach (var table in tables)
        {
            await using var count = conn.CreateCommand();
            count.CommandText = $"SELECT COUNT(*) FROM \"{table}\"";
            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
            counts[table] = (long)(await count.ExecuteScalarAsync())!;
        }
        return counts;
    }
}
