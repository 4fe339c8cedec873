/*
 * Covers booting a shared PostgreSQL installation through SharedBootOrchestrator. A new
 * installation must apply both the catalog and the tenant migrations and create every model table.
 * It must also write a Ready manifest and seed an inactive owner and a branch. A second server
 * must be refused while the first holds the lease, then join without applying migrations once the
 * lease is released. An unreachable server and an empty database each boot not ready, with their
 * own outcomes.
 */
using Alnerio.Domain.SharedDatabase;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.SharedPostgres;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Tests;

[Collection("postgres")]
public sealed class SharedBootTests(PostgresFixture pg)
{
    /// <summary>
    /// Builds a fresh orchestrator on each call, over an initializer with its tenant seeder and
    /// compatibility check; every clock reads the current UTC time.
    /// </summary>
    private static SharedBootOrchestrator Orchestrator() =>
        new(new SharedPostgresInitializer(new SharedTenantSeeder(), new SharedDatabaseCompatibilityService(),
            () => DateTime.UtcNow), () => DateTime.UtcNow);

    /// <summary>
    /// One connection string serves as both the migrator and the runtime connection. Each call gets
    /// a new ServerId, so every boot looks like a different server.
    /// </summary>
    private static SharedInitializationRequest Request(string cs) => new()
    {
        MigratorConnectionString = cs,
        RuntimeConnectionString = cs,
        ServerId = Guid.NewGuid(),
        BusinessName = "Test Shop",
    };

    [Fact]
    public async Task Setting_up_a_new_database_creates_the_whole_schema_and_the_first_run_shell()
    {
        var cs = pg.CreateDatabase();

        var boot = await Orchestrator().BootAsync(Request(cs), SharedSetupIntent.NewInstallation);

        Assert.True(boot.Ready);
        Assert.NotNull(boot.Lease);
        // The boot's lease is held for the rest of the test and disposed at its end.
        await using var lease = boot.Lease;

        await using var catalog = PostgresFixture.Catalog(cs);
        await using var tenant = Tenant(cs);
        var tables = await TablesAsync(cs);
        foreach (DbContext db in new DbContext[] { catalog, tenant })
        {
            // Neither context may have pending migrations, and Except leaves any table the model
            // maps that the public schema lacks.
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            var expected = db.Model.GetEntityTypes().Select(e => e.GetTableName()).OfType<string>().Distinct();
            Assert.Empty(expected.Except(tables));
        }
        // Fails if the catalog model has changed since its last migration.
        Assert.False(catalog.Database.HasPendingModelChanges());

        var manifest = await catalog.SharedInstallationManifests.SingleAsync();
        Assert.Equal(SharedInitializationState.Ready, manifest.InitializationState);
        Assert.Equal(boot.TenantId, manifest.TenantId);
        var owner = await catalog.Users.SingleAsync();
        Assert.False(owner.IsActive);
        Assert.Equal(boot.TenantId, (await tenant.TenantMetadata.SingleAsync()).TenantId);
        Assert.True(await tenant.Branches.AnyAsync());
    }

    [Fact]
    public async Task A_second_install_joins_without_migrating_once_the_first_server_has_let_go()
    {
        var cs = pg.CreateDatabase();
        var first = await Orchestrator().BootAsync(Request(cs), SharedSetupIntent.NewInstallation);
        Assert.True(first.Ready);
        // Totals the rows of both history tables after the first setup; an unchanged total after
        // the join shows the join applied no migrations.
        var applied = await HistoryCountAsync(cs);

        // The first boot's lease is still held at this point, so the join is refused and reports
        // another server as active.
        var whileHeld = await Orchestrator().BootAsync(Request(cs), SharedSetupIntent.JoinExisting);
        Assert.False(whileHeld.Ready);
        Assert.True(whileHeld.AnotherServerActive);

        await using (var catalog = PostgresFixture.Catalog(cs))
            await new SharedServerLeaseService(new SharedInstallationRepository(catalog))
                .ReleaseAsync(first.Lease!, DateTime.UtcNow);

        var joined = await Orchestrator().BootAsync(Request(cs), SharedSetupIntent.JoinExisting);
        await using var lease = joined.Lease;

        Assert.True(joined.Ready);
        Assert.Equal(SharedInitializationOutcome.Ready, joined.Initialization.Outcome);
        // The joining server picks up the installation and tenant that the first server created.
        Assert.Equal(first.InstallationId, joined.InstallationId);
        Assert.Equal(first.TenantId, joined.TenantId);
        Assert.Equal(applied, await HistoryCountAsync(cs));
    }

    [Fact]
    public async Task An_unreachable_or_uninitialized_database_boots_into_maintenance()
    {
        // FreePort's port has no listener, and Timeout = 3 caps the connect attempt at three
        // seconds, so the failure comes quickly.
        var unreachable = new NpgsqlConnectionStringBuilder(pg.ServerConnectionString) { Port = FreePort(), Timeout = 3 }.ConnectionString;
        var down = await Orchestrator().BootAsync(Request(unreachable), SharedSetupIntent.NewInstallation);
        Assert.False(down.Ready);
        Assert.Equal(SharedInitializationOutcome.Failed, down.Initialization.Outcome);
        Assert.Equal(SharedInitFailureCode.DatabaseUnreachable, down.Initialization.FailureCode);

        // A fresh, empty database joined with JoinExisting has nothing to join, so it reports
        // NotInitialized and Uninitialized.
        var empty = await Orchestrator().BootAsync(Request(pg.CreateDatabase()), SharedSetupIntent.JoinExisting);
        Assert.False(empty.Ready);
        Assert.Equal(SharedInitializationOutcome.NotInitialized, empty.Initialization.Outcome);
        Assert.Equal(SharedInitializationState.Uninitialized, empty.Initialization.InitializationState);
    }

    private static TenantDbContext Tenant(string cs)
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>();
        options.UseSharedNpgsql(cs, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));
        return new TenantDbContext(options.Options);
    }

    private static async Task<List<string>> TablesAsync(string cs)
    {
        await using var connection = new NpgsqlConnection(cs);
        await connection.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'", connection);
        await using var reader = await cmd.ExecuteReaderAsync();
        var names = new List<string>();
        while (await reader.ReadAsync()) names.Add(reader.GetString(0));
        return names;
    }

    private static async Task<long> HistoryCountAsync(string cs)
    {
        await using var connection = new NpgsqlConnection(cs);
        await connection.OpenAsync();
        // A single scalar query sums both tables; PostgreSQL's count returns bigint, which is read
        // back as long.
        await using var cmd = new NpgsqlCommand(
            "SELECT (SELECT count(*) FROM \"__EFMigrationsHistory_Catalog\") + (SELECT count(*) FROM \"__EFMigrationsHistory_Tenant\")", connection);
        return (long)(await cmd.ExecuteScalarAsync())!;
    }

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
