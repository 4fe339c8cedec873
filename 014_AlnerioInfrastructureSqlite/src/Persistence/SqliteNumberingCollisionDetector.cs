/*
 * Walks the DbUpdateException's inner-exception chain and reports a ticket-numbering collision
 * only when a SqliteException there is a constraint error (code 19) whose UNIQUE-failure message
 * names all four numbering columns.
 */
using Alnerio.Application.POS.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteNumberingCollisionDetector : INumberingCollisionDetector
{
    private static readonly string[] NumberingColumns =
    [
        "tickets.TenantId",
        "tickets.TicketNumeratorId",
        "tickets.PeriodKey",
        "tickets.TicketNumber",
    ];

    public bool IsNumberingCollision(DbUpdateException exception)
    {
        for (var ex = (Exception?)exception; ex is not null; ex = ex.InnerException)
        {
            // Requiring every column means a UNIQUE failure naming only some of them, such as
            // tickets.TenantId alone, is not counted.
            if (ex is SqliteException sqlite &&
                sqlite.SqliteErrorCode == 19 &&
                sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal) &&
                NumberingColumns.All(column => sqlite.Message.Contains(column, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}
