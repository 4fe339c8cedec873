/*
 * Reads a Postgres server's major number and checks it, and an installation manifest, against
 * fixed bounds. The connection comes from SharedPostgresTls and is opened and closed within one
 * call.
 */
using Alnerio.Domain.SharedDatabase;
using Npgsql;

namespace Alnerio.Infrastructure.SharedPostgres;

public sealed class SharedDatabaseCompatibilityService
{
    public async Task<int> GetServerAlnerioAsync(string connectionString, CancellationToken ct = default)
    {
        var conn = SharedPostgresTls.CreateConnection(connectionString);
        // Connection and command are disposed in finally blocks, so they are released even when
        // opening, executing or parsing throws.
        try
        {
            await conn.OpenAsync(ct);
            // Parameterless setting read (server_version_num) — no
            // user/tenant data involved, no injection surface.
            var cmd = conn.CreateCommand();
            try
            {
                cmd.CommandText = "SELECT current_setting('server_version_num')";
                // A null result or non-numeric text makes int.Parse throw, and the exception
                // reaches the caller.
                var raw = (string)(await cmd.ExecuteScalarAsync(ct))!;
                // server_version_num is alnerio*10000 plus minor, so for example 160004 gives 16.
                return int.Parse(raw) / 10000;
            }
            finally { await cmd.DisposeAsync(); }
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Inclusive range: 15 and 18 pass, 14 and 19 do not.
    /// </summary>
    public bool IsServerAlnerioSupported(int serverAlnerio) =>
        serverAlnerio is >= 15 and <= 18;

    public SharedCompatibility CheckManifest(SharedInstallationManifest manifest) =>
        manifest.CheckCompatibility(12, 25);
}
