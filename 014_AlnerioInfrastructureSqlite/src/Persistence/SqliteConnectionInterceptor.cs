using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteConnectionInterceptor : DbConnectionInterceptor
{
    public override void ConnectionOpened(
        DbConnection connection,
        ConnectionEndEventData eventData)
    {
        ExecutePragmas(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        ExecutePragmas(connection);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    private static void ExecutePragmas(DbConnection connection)
    {
        using var command = connection.CreateCommand();

        // A negative cache_size is in KiB, so -16000 is about 16 MB. mmap_size is 128 MiB,
        // journal_size_limit is 64 MiB, and busy_timeout waits up to 5000 ms for a lock.
        command.CommandText = """
            PRAGMA foreign_keys = ON;
            PRAGMA busy_timeout = 5000;
            PRAGMA synchronous = NORMAL;
            PRAGMA cache_size = -16000;
            PRAGMA temp_store = MEMORY;
            PRAGMA mmap_size = 134217728;
            PRAGMA journal_size_limit = 67108864;
            """;

        command.ExecuteNonQuery();
    }
}
