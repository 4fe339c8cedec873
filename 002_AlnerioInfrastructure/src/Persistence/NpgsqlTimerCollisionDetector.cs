using Alnerio.Application.POS.Services;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// PostgreSQL/Npgsql vendor implementation of <see cref="ITimerCollisionDetector"/>.
/// Maps the unique index violations on the stopwatch timers table to the
/// conflict of a second running stopwatch on the station and to the idempotent
/// same-effect replay.
/// </summary>
public class NpgsqlTimerCollisionDetector : ITimerCollisionDetector
{
    /// <summary>
    /// Signals a second running stopwatch on the same station, as enforced by the named unique
    /// index.
    /// </summary>
    public bool IsStationCollision(DbUpdateException exception)
        => Is(exception, "ux_ticket_timers_running_station");

    public bool IsIdempotencyCollision(DbUpdateException exception)
        => Is(exception, "ux_ticket_timers_idempotency_key");

    /// <summary>
    /// Index names compare ordinally, so the case must match the database exactly; a null
    /// constraint name never matches.
    /// </summary>
    private static bool Is(DbUpdateException exception, string index)
    {
        for (System.Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg
                && string.Equals(pg.ConstraintName, index, System.StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
