namespace Alnerio.Infrastructure.SharedPostgres.Backup;

/// <summary>
/// Runs the PostgreSQL client tools the backup depends on, such as <c>pg_dump</c>.
///
/// <para>
/// Behind an interface rather than called inline so the way the tools are reached is not baked into
/// the services that depend on it.
/// </para>
/// </summary>
public interface IPgBackupTool
{
    /// <summary>Dumps the database on the connection and returns the dump.</summary>
    Task<byte[]> DumpAsync(PgConnectionInfo connection, CancellationToken ct = default);

    /// <summary>Loads a dump into the named database on the connection's server.</summary>
    Task RestoreAsync(PgConnectionInfo connection, byte[] dump, string targetDatabase, CancellationToken ct = default);

    /// <summary>The <c>pg_dump</c> version line.</summary>
    Task<string> GetDumpVersionAsync(CancellationToken ct = default);
}
