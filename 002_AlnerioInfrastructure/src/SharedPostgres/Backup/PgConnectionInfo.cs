namespace Alnerio.Infrastructure.SharedPostgres.Backup;

/// <summary>Where the PostgreSQL client tools connect, and as whom.</summary>
public sealed record PgConnectionInfo(string Host, int Port, string Database, string Username, string Password);
