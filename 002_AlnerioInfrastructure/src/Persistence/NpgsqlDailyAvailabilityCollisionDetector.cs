using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Establishes that a write lost a race on one of its unique indexes, by the server's error
/// code and the index's name, through any wrapper.
///
/// The open-day index allows one open day, and the adjustment-key index stops two
/// adjustments from sharing one idempotency key.
/// </summary>
public class NpgsqlDailyAvailabilityCollisionDetector
    : Alnerio.Application.Catalog.DailyAvailability.IDailyAvailabilityCollisionDetector
{
    /// <summary>
    /// Names are compared ordinally, so they must match the index names in the database exactly,
    /// including case.
    /// </summary>
    const string OpenDay = "UX_daily_availability_days_one_open";
    const string AdjustmentKey = "UX_daily_availability_adjustments_IdempotencyKey";

    /// <summary>Whether <paramref name="exception"/> is the collision of the one-open-day index.</summary>
    public bool IsOpenDayCollision(DbUpdateException exception) => Is(exception, OpenDay);

    /// <summary>
    /// Whether <paramref name="exception"/> is the collision from two writes sharing one
    /// idempotency key.
    /// </summary>
    public bool IsAdjustmentKeyCollision(DbUpdateException exception) => Is(exception, AdjustmentKey);

    private static bool Is(DbUpdateException exception, string index)
    {
        // Walks the InnerException chain, since EF wraps the PostgresException inside
        // DbUpdateException, possibly more than once.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // A unique violation on any other index, or any other error on this index, is not a
            // collision.
            if (current is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg
                && string.Equals(pg.ConstraintName, index, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
