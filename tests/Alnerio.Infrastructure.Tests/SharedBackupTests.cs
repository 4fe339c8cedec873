/*
 * Runs a pg_dump backup and restore round trip on the shared server. A source database with one
 * row is backed up into a temp root, and the set is verified. The set is then restored into a
 * second fresh database, where the row is read back. Appending bytes to the dump afterwards must
 * make a further restore throw. The finally block deletes the temp root whether the test passes or
 * fails.
 */
using Alnerio.Infrastructure.SharedPostgres.Backup;
using Npgsql;

namespace Alnerio.Infrastructure.Tests;

[Collection("postgres")]
public sealed class SharedBackupTests(PostgresFixture pg)
{
    [Fact]
    public async Task A_pg_dump_backup_set_verifies_and_restores_into_another_database()
    {
        var source = pg.CreateDatabase();
        await PostgresFixture.ExecAsync(source, "CREATE TABLE notes (id int PRIMARY KEY, body text); INSERT INTO notes VALUES (1, 'kept')");
        var root = Path.Combine(Path.GetTempPath(), "alnerio-pgbackup-" + Guid.NewGuid().ToString("N"));
        var tool = new PgDumpBackupTool();
        try
        {
            // The clock and a backup context are passed in; the returned manifest reports
            // verification and the pg_dump version used.
            var manifest = await new PostgresBackupService(tool, () => DateTime.UtcNow).CreateAsync(
                Info(source), root, new BackupContext(Guid.NewGuid(), Guid.NewGuid(), 25, "Ready", null, "test"));

            Assert.True(manifest.Verified);
            Assert.StartsWith("pg_dump", manifest.PgDumpVersion);
            // Each backup set sits under the root in a folder named by its id in "N" format, with
            // no hyphens.
            var setDir = Path.Combine(root, manifest.BackupSetId.ToString("N"));
            var restore = new PostgresRestoreService(tool);
            Assert.True(await restore.VerifyAsync(setDir));

            var target = pg.CreateDatabase();
            // The connection details still point at the source, and the third argument names the
            // database to restore into.
            await restore.RestoreAsync(Info(source), setDir, new NpgsqlConnectionStringBuilder(target).Database!);
            await using var connection = new NpgsqlConnection(target);
            await connection.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT body FROM notes WHERE id = 1", connection);
            Assert.Equal("kept", await cmd.ExecuteScalarAsync());

            // The dump changes after the set was verified, so this restore, aimed at yet another
            // fresh database, must fail before it touches any data.
            await File.AppendAllTextAsync(Path.Combine(setDir, "alnerio.dump"), "tampered");
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                restore.RestoreAsync(Info(source), setDir, new NpgsqlConnectionStringBuilder(pg.CreateDatabase()).Database!));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
    }

    private static PgConnectionInfo Info(string cs)
    {
        var b = new NpgsqlConnectionStringBuilder(cs);
        // Splits the connection string into the parts the backup tool takes: host, port, database,
        // user and password.
        return new PgConnectionInfo(b.Host!, b.Port, b.Database!, b.Username!, b.Password!);
    }
}
