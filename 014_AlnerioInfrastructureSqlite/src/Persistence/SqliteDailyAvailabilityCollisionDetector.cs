/*
 * Tells whether a failed save hit one of two unique keys for daily availability. It walks the
 * exception and its inner exceptions looking for a SQLite constraint error whose message names
 * every listed column.
 */
using Alnerio.Application.Catalog.DailyAvailability;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteDailyAvailabilityCollisionDetector : IDailyAvailabilityCollisionDetector
{
    public bool IsOpenDayCollision(DbUpdateException exception)
    {
        return Is(exception,
            "daily_availability_days.TenantId",
            "daily_availability_days.ProductId",
            "daily_availability_days.BranchId");
    }

    public bool IsAdjustmentKeyCollision(DbUpdateException exception)
    {
        return Is(exception,
            "daily_availability_adjustments.TenantId",
            "daily_availability_adjustments.IdempotencyKey");
    }

    private static bool Is(DbUpdateException exception, params string[] columns)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // Error code 19 is SQLITE_CONSTRAINT, and the message lists table.column pairs. Every
            // given column must appear in it, so a UNIQUE failure on some other index does not
            // match.
            if (current is SqliteException sqlite
                && sqlite.SqliteErrorCode == 19
                && sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)
                && columns.All(c => sqlite.Message.Contains(c, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}
