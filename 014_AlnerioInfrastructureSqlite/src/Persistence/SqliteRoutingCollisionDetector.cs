/*
 * Classifies a failed EF Core save as one of three unique-key collisions by reading the SQLite
 * error message: printer routing, printer name, or rule department scope. Each method walks the
 * exception and its inner exceptions. It skips anything that is not a SQLite constraint error
 * reporting a failed UNIQUE constraint. It answers true when the message names every entry in its
 * own static list, each written as table.column, as that message prints them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Printing;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteRoutingCollisionDetector : IRoutingCollisionDetector
{
    /// <summary>
    /// Order is irrelevant and only presence counts, so a constraint naming these plus further
    /// columns would also match.
    /// </summary>
    private static readonly string[] RoutingColumns = [
        "printer_routings.TenantId",
        "printer_routings.PrinterId",
        "printer_routings.CategoryId",
    ];

    private static readonly string[] PrinterNameColumns = [
        "printers.TenantId",
        "printers.BranchId",
        "printers.Name",
    ];

    private static readonly string[] RuleScopeColumns = [
        "rule_departments.RuleId",
        "rule_departments.DepartmentId",
    ];

    public bool IsRoutingCollision(DbUpdateException exception)
    {
        // EF Core normally wraps the SqliteException as an inner exception, so the walk starts at
        // the outer one and stops at the first match, giving false if the chain ends first.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not SqliteException sqlite) continue;
            if (sqlite.SqliteErrorCode != 19) continue;  // SQLITE_CONSTRAINT
            if (!sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) continue;
            if (RoutingColumns.All(c => sqlite.Message.Contains(c, StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    public bool IsPrinterNameCollision(DbUpdateException exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not SqliteException sqlite) continue;
            if (sqlite.SqliteErrorCode != 19) continue;
            if (!sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) continue;
            if (PrinterNameColumns.All(c => sqlite.Message.Contains(c, StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    public bool IsRuleScopeCollision(DbUpdateException exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not SqliteException sqlite) continue;
            if (sqlite.SqliteErrorCode != 19) continue;
            if (!sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) continue;
            if (RuleScopeColumns.All(c => sqlite.Message.Contains(c, StringComparison.Ordinal)))
                return true;
        }
        return false;
    }
}
