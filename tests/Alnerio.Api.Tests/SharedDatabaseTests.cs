/*
 * Drives the shared-PostgreSQL setup flow from end to end. Each test gets a fresh database from
 * the PostgreSQL fixture and one or more fresh data folders. It starts SharedHost over a folder,
 * calls the desktop database endpoints to test, commit or upgrade, and then disposes the host.
 * Starting a new SharedHost over the same folder plays the part of the restart the server asked
 * for, so whatever the commit wrote into that folder decides how the next start boots. Raw SQL
 * through ScalarAsync checks what the server wrote and also alters the database to force the
 * maintenance, incomplete and foreign-manifest states.
 */
using Alnerio.Infrastructure.Tests;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Alnerio.Application.Backup;
using Alnerio.Application.Database;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Alnerio.Api.Tests;

/// <summary>
/// The shared-PostgreSQL mode through /api/desktop/database/* and the next start, as an installed
/// server runs it: each start of <see cref="SharedHost"/> is the real Program over one data folder.
/// </summary>
public sealed class SharedDatabaseTests : IClassFixture<PostgresFixture>, IDisposable
{
    private readonly PostgresFixture _pg;
    /// <summary>
    /// Every data folder handed out by NewRoot, kept so Dispose can delete them once the test ends.
    /// </summary>
    private readonly List<string> _roots = [];

    public SharedDatabaseTests(PostgresFixture pg) => _pg = pg;

    [Fact]
    public async Task Testing_a_connection_passes_good_credentials_and_reports_why_others_fail()
    {
        using var host = new SharedHost(NewRoot());
        var database = _pg.CreateDatabase();

        // Correct credentials come back as CanInitialize with a commit token. The two failing
        // cases below each report their own check's code and carry a null token, so nothing can be
        // committed from them.
        var good = await TestAsync(host, database, DatabaseSetupIntent.InitShared);
        Assert.Equal((int)DatabaseAssessmentOverall.CanInitialize, good.GetProperty("overall").GetInt32());
        Assert.False(string.IsNullOrEmpty(good.GetProperty("commitToken").GetString()));

        var wrongPassword = await TestAsync(host, database, DatabaseSetupIntent.InitShared, password: "not-the-password");
        Assert.Equal("AUTH_FAILED", wrongPassword.GetProperty("authentication").GetProperty("code").GetString());
        Assert.Equal(JsonValueKind.Null, wrongPassword.GetProperty("commitToken").ValueKind);

        // FreePort gives a loopback port with nothing listening on it, which the server reports as
        // UNREACHABLE.
        var unreachable = await TestAsync(host, database, DatabaseSetupIntent.InitShared, port: FreePort());
        Assert.Equal("UNREACHABLE", unreachable.GetProperty("reachable").GetProperty("code").GetString());
        Assert.Equal(JsonValueKind.Null, unreachable.GetProperty("commitToken").ValueKind);
    }

    [Fact]
    public async Task Setting_up_new_commits_and_the_next_start_boots_shared_where_the_owner_signs_in()
    {
        var root = NewRoot();
        var database = _pg.CreateDatabase();
        // This host starts in local mode and only commits. Disposing it and starting a second host
        // over the same root stands in for the restart it asked for.
        using (var local = new SharedHost(root))
            await CommitAsync(local, database, DatabaseSetupIntent.InitShared);

        using var shared = new SharedHost(root);
        var status = await StatusAsync(shared);
        Assert.Equal("Shared", status.GetProperty("mode").GetString());
        Assert.False(status.GetProperty("maintenance").GetBoolean());
        // The commit leaves exactly one manifest row in the Ready state and exactly one tenant.
        Assert.Equal(1L, await ScalarAsync(database, "SELECT count(*) FROM shared_installation_manifest WHERE \"InitializationState\" = 'Ready'"));
        Assert.Equal(1L, await ScalarAsync(database, "SELECT count(*) FROM tenants"));

        // Creating the owner and signing in against the shared database shows the booted server is
        // usable, not just that it reports Shared mode.
        await shared.CreateOwnerAsync();
        var owner = shared.Bearer((await shared.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword)).GetProperty("accessToken").GetString()!);
        var roles = await ApiHost.DataAsync(await owner.GetAsync("/api/roles"));
        Assert.True(roles.GetArrayLength() > 0);
    }

    [Fact]
    public async Task A_second_install_joins_without_migrating_and_the_upgrade_endpoint_migrates_under_the_lease()
    {
        var database = _pg.CreateDatabase();
        var firstRoot = NewRoot();
        using (var local = new SharedHost(firstRoot))
            await CommitAsync(local, database, DatabaseSetupIntent.InitShared);
        using (var first = new SharedHost(firstRoot))
            Assert.False((await StatusAsync(first)).GetProperty("maintenance").GetBoolean());
        // Total of applied migration rows across both history tables after the first install; it
        // is compared after the join to show the joining install adds none.
        var applied = await ScalarAsync(database,
            "SELECT (SELECT count(*) FROM \"__EFMigrationsHistory_Catalog\") + (SELECT count(*) FROM \"__EFMigrationsHistory_Tenant\")");

        var secondRoot = NewRoot();
        using (var local = new SharedHost(secondRoot))
            await CommitAsync(local, database, DatabaseSetupIntent.JoinShared);
        using (var second = new SharedHost(secondRoot))
        {
            Assert.False((await StatusAsync(second)).GetProperty("maintenance").GetBoolean());
            Assert.Equal(applied, await ScalarAsync(database,
                "SELECT (SELECT count(*) FROM \"__EFMigrationsHistory_Catalog\") + (SELECT count(*) FROM \"__EFMigrationsHistory_Tenant\")"));
        }

        // The database now reads as written by an older schema: the next start waits in maintenance.
        await ScalarAsync(database, "UPDATE shared_installation_manifest SET \"SchemaVersion\" = 24");
        using var waiting = new SharedHost(secondRoot);
        var status = await StatusAsync(waiting);
        Assert.Equal("MigrationRequired", status.GetProperty("maintenanceReason").GetString());
        Assert.True(status.GetProperty("upgradeAvailable").GetBoolean());
        // While the server waits in maintenance, sign-in is refused with 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await SignInAsync(waiting)).StatusCode);

        // The upgrade is confirmed with proceedWithoutBackup false, so it must report the backup
        // set it wrote. That id names a folder under data/backups in the second install's root.
        var upgraded = await ApiHost.DataAsync(await waiting.PresentClient().PostAsJsonAsync("/api/desktop/database/upgrade",
            new { confirm = true, proceedWithoutBackup = false }));
        Assert.Equal("UPGRADED", upgraded.GetProperty("code").GetString());
        Assert.True(Directory.Exists(Path.Combine(secondRoot, "data", "backups", upgraded.GetProperty("backupSetId").GetString()!)));
        Assert.True(waiting.RestartRequested);
        // After the upgrade the manifest SchemaVersion reads 25 and ActiveServerId is left null.
        // The cast to bigint makes ScalarAsync see a long.
        Assert.Equal(25L, await ScalarAsync(database, "SELECT \"SchemaVersion\"::bigint FROM shared_installation_manifest"));
        Assert.Equal(1L, await ScalarAsync(database, "SELECT count(*) FROM shared_installation_manifest WHERE \"ActiveServerId\" IS NULL"));

        // A shop that lost its metadata row is incomplete: no install may join it.
        await ScalarAsync(database, "DELETE FROM _tenant_metadata");
        // A fresh install folder used only to probe the database with test requests; it never
        // commits.
        using var third = new SharedHost(NewRoot());
        var incomplete = await TestAsync(third, database, DatabaseSetupIntent.JoinShared);
        Assert.Equal((int)DatabaseAssessmentOverall.Required, incomplete.GetProperty("overall").GetInt32());
        Assert.Equal(JsonValueKind.Null, incomplete.GetProperty("commitToken").ValueKind);

        // Another shop's manifest fails closed even when a history table is missing.
        await ScalarAsync(database, "DROP TABLE \"__EFMigrationsHistory_Tenant\"");
        // InitShared with a freshly generated expectedTenantId must still come back Required while
        // the tenant history table is gone.
        var foreign = await TestAsync(third, database, DatabaseSetupIntent.InitShared, expectedTenantId: Guid.NewGuid());
        Assert.Equal((int)DatabaseAssessmentOverall.Required, foreign.GetProperty("overall").GetInt32());
    }

    /// <summary>
    /// A folder whose database.mode says Shared but whose database.enc is absent (null row) or
    /// holds text that is not an envelope. Each case must boot in Shared mode, in maintenance, with
    /// the matching reason.
    /// </summary>
    [Theory]
    [InlineData(null, "SharedConfigMissing")]
    [InlineData("{ not an envelope", "SharedConfigCorrupt")]
    public async Task A_committed_shared_configuration_that_is_missing_or_unreadable_boots_into_maintenance(string? envelope, string reason)
    {
        var root = NewRoot();
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "database.mode"), "Shared");
        if (envelope is not null)
            File.WriteAllText(Path.Combine(root, "config", "database.enc"), envelope);

        using var host = new SharedHost(root);
        var status = await StatusAsync(host);
        Assert.Equal("Shared", status.GetProperty("mode").GetString());
        Assert.True(status.GetProperty("maintenance").GetBoolean());
        Assert.Equal(reason, status.GetProperty("maintenanceReason").GetString());
        // Unlike MigrationRequired, these reasons offer no upgrade.
        Assert.False(status.GetProperty("upgradeAvailable").GetBoolean());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await SignInAsync(host)).StatusCode);
    }

    /// <summary>
    /// Posts a connection test for one database. Host user and password come from the fixture's
    /// server connection string, and the database name comes from the per-test connection string.
    /// Password or port can be overridden to force the failing cases. It returns the response's
    /// data element, which carries overall, the per-check codes and commitToken.
    /// </summary>
    private Task<JsonElement> TestAsync(SharedHost host, string database, DatabaseSetupIntent intent,
        string? password = null, int? port = null, Guid? expectedTenantId = null)
    {
        var server = new NpgsqlConnectionStringBuilder(_pg.ServerConnectionString);
        return host.PresentClient().PostAsJsonAsync("/api/desktop/database/test", new
        {
            host = "127.0.0.1",
            port = port ?? server.Port,
            database = new NpgsqlConnectionStringBuilder(database).Database,
            runtimeUsername = server.Username,
            runtimePassword = password ?? server.Password,
            intent,
            expectedTenantId,
        }).ContinueWith(t => ApiHost.DataAsync(t.Result)).Unwrap();
    }

    /// <summary>Tests the database, commits it, and checks the server asked for its restart.</summary>
    private async Task CommitAsync(SharedHost host, string database, DatabaseSetupIntent intent)
    {
        // The token from a passing test, plus confirm, is the whole commit request. Afterwards the
        // host must have asked for a restart.
        var token = (await TestAsync(host, database, intent)).GetProperty("commitToken").GetString();
        var committed = await ApiHost.DataAsync(await host.PresentClient().PostAsJsonAsync("/api/desktop/database/commit",
            new { token, confirm = true }));
        Assert.Equal("COMMITTED", committed.GetProperty("code").GetString());
        Assert.True(host.RestartRequested);
    }

    private static Task<HttpResponseMessage> SignInAsync(SharedHost host) =>
        host.CreateClient().PostAsJsonAsync("/api/auth/login", new { email = ApiHost.OwnerEmail, password = ApiHost.OwnerPassword });

    private static async Task<JsonElement> StatusAsync(SharedHost host) =>
        await ApiHost.DataAsync(await host.CreateClient().GetAsync("/api/desktop/database/status"));

    private static async Task<long> ScalarAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, connection);
        // Counts come back as long. Statements with no result row, such as UPDATE, DELETE and
        // DROP, and any value that is not a long, all return 0.
        return await cmd.ExecuteScalarAsync() is long value ? value : 0;
    }

    private string NewRoot()
    {
        // Picks a unique temp path and records it for cleanup; the folder itself is not created
        // here.
        _roots.Add(Path.Combine(Path.GetTempPath(), "alnerio-shared-" + Guid.NewGuid().ToString("N")));
        return _roots[^1];
    }

    public void Dispose()
    {
        // Pooled SQLite connections are cleared first so the files under each root are let go
        // before deletion. Folders that still fail to delete are skipped.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var root in _roots)
            try { Directory.Delete(root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free loopback port. Stopping the listener again
        // leaves that port with nothing listening.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// One start of the server over <paramref name="root"/> (kept across starts); the restart the
    /// server asks for (the service manager's job) is recorded instead of ending the test process.
    /// </summary>
    private sealed class SharedHost(string root) : ApiHost(root)
    {
        /// <summary>
        /// Registered in place of the application's IServerRestarter, so RestartRequested reflects
        /// only this start of the server.
        /// </summary>
        private readonly RecordingRestarter _restarter = new();

        public bool RestartRequested => _restarter.Requested;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // ConfigureTestServices runs after the application's own registrations, so this
            // singleton is the restarter the server resolves.
            builder.ConfigureTestServices(services => services.AddSingleton<IServerRestarter>(_restarter));
        }

        private sealed class RecordingRestarter : IServerRestarter
        {
            public bool Requested { get; private set; }
            public void RequestRestart() => Requested = true;
        }
    }
}
