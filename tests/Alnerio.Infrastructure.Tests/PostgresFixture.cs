/*
 * If the environment variable is absent, the constructor sources the script in bash and takes its
 * last two output lines as the data directory and the connection string. CreateDatabase issues
 * CREATE DATABASE under a random name and returns a connection string for it. Catalog and
 * ExecAsync let tests build the catalog context and run raw SQL against any such string. Dispose
 * stops the server and removes its folder only when this fixture started it.
 */
using System.Diagnostics;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.SharedPostgres;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Tests;

/// <summary>
/// The PostgreSQL server the tests run against: ALNERIO_TEST_PG when CI set it, otherwise one
/// started here through .ci/postgres.sh and stopped again at the end. Each test gets its own
/// fresh database.
/// </summary>
public sealed class PostgresFixture : IDisposable
{
    private readonly string? _startedDataDir;

    public PostgresFixture()
    {
        var cs = Environment.GetEnvironmentVariable("ALNERIO_TEST_PG");
        if (string.IsNullOrEmpty(cs))
        {
            var script = Path.Combine(RepositoryRoot(), ".ci", "postgres.sh");
            // The script is sourced so its exported variables survive; its own output is
            // discarded, and the two echoes print the data directory and then the connection
            // string.
            var run = Process.Start(new ProcessStartInfo("bash", $"-c \"source '{script}' >/dev/null && echo \\\"$ALNERIO_TEST_PG_DATA\\\" && echo \\\"$ALNERIO_TEST_PG\\\"\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            })!;
            // Standard output is read to the end before waiting for exit, so a full pipe cannot
            // block the child.
            var lines = run.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            run.WaitForExit();
            if (run.ExitCode != 0 || lines.Length < 2)
                throw new InvalidOperationException(".ci/postgres.sh did not start PostgreSQL");
            // The lines are taken from the end, so any earlier non-empty lines do not shift them.
            _startedDataDir = lines[^2];
            cs = lines[^1];
        }
        ServerConnectionString = cs;
    }

    public string ServerConnectionString { get; }

    /// <summary>Creates an empty database and returns its connection string.</summary>
    public string CreateDatabase()
    {
        // Twelve hex characters of a GUID give each test a distinct database name that stays well
        // within PostgreSQL's identifier length.
        var name = "alnerio_t_" + Guid.NewGuid().ToString("N")[..12];
        using (var connection = new NpgsqlConnection(ServerConnectionString))
        {
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"CREATE DATABASE \"{name}\"";
            cmd.ExecuteNonQuery();
        }
        // The server, credentials and options stay the same; only the database name changes.
        return new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = name }.ConnectionString;
    }

    /// <summary>The catalog context as the shared setup builds it over <paramref name="cs"/>.</summary>
    public static CatalogDbContext Catalog(string cs)
    {
        var options = new DbContextOptionsBuilder<CatalogDbContext>();
        // A separate history table keeps catalog migrations apart from the tenant context's
        // migrations in the same database.
        options.UseSharedNpgsql(cs, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Catalog"));
        return new CatalogDbContext(options.Options);
    }

    public static async Task ExecAsync(string cs, string sql)
    {
        await using var connection = new NpgsqlConnection(cs);
        await connection.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, connection);
        await cmd.ExecuteNonQueryAsync();
    }

    public void Dispose()
    {
        // A server supplied through the environment variable is left running.
        if (_startedDataDir is null) return;
        NpgsqlConnection.ClearAllPools();
        using var stop = Process.Start("runuser", ["-u", "postgres", "--", "/usr/lib/postgresql/15/bin/pg_ctl",
            "-D", _startedDataDir, "stop", "-m", "immediate"]);
        stop?.WaitForExit();
        // Removes the parent folder of the data directory; if an IOException occurs, the folder
        // stays in place.
        try { Directory.Delete(Path.GetDirectoryName(_startedDataDir)!, recursive: true); }
        catch (IOException) { /* left for the temp cleaner */ }
    }

    private static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' folder until it finds the one that holds Alnerio.slnx.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Alnerio.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
    }
}

/// <summary>
/// xUnit creates one PostgresFixture for every class marked [Collection("postgres")], runs those
/// classes one after another, and disposes the fixture after the last one.
/// </summary>
[CollectionDefinition("postgres")]
public sealed class PostgresCollection : ICollectionFixture<PostgresFixture>;
