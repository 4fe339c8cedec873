/*
 * Tells apart two unique-key clashes on ticket timers, one per tenant and entity and one per
 * tenant and idempotency key. It matches the SQLite error text found anywhere in the exception
 * chain.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.POS.Services;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteTimerCollisionDetector : ITimerCollisionDetector
{
    public bool IsStationCollision(DbUpdateException exception) =>
        Is(exception, ["ticket_timers.TenantId", "ticket_timers.EntityId"]);

    public bool IsIdempotencyCollision(DbUpdateException exception) =>
        Is(exception, ["ticket_timers.TenantId", "ticket_timers.IdempotencyKey"]);

    /// <summary>
    /// Each caller passes its column pair, and both must appear in a UNIQUE failure message, in any
    /// order, for a true result.
    /// </summary>
    private static bool Is(DbUpdateException exception, params string[] columns)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not SqliteException sqlite) continue;
            if (sqlite.SqliteErrorCode != 19) continue;  // SQLITE_CONSTRAINT
            if (!sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) continue;
            if (columns.All(c => sqlite.Message.Contains(c, StringComparison.Ordinal)))
                return true;
        }
        return false;
    }
}
