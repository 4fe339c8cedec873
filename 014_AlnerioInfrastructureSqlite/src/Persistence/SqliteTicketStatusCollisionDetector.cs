/*
 * Recognises which unique constraint a failed SQLite save broke for ticket status data: a
 * duplicate value per ticket and group, a duplicate group code per tenant, or any unique clash on
 * a status catalog table. Each check hands FindUniqueViolation a predicate over the error message.
 * The catalog check appends a dot to each table name so it matches that table's columns rather
 * than a longer name starting with it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Automation.StatusGroups;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteTicketStatusCollisionDetector : ITicketStatusCollisionDetector
{
    private static readonly string[] ValueColumns = ["ticket_status_values.TicketId", "ticket_status_values.GroupId"];
    private static readonly string[] GroupCodeColumns = ["ticket_state_groups.TenantId", "ticket_state_groups.Code"];

    /// <inheritdoc/>
    public bool IsDuplicateValue(DbUpdateException exception) =>
        FindUniqueViolation(exception, message => ValueColumns.All(c => message.Contains(c, StringComparison.Ordinal)));

    /// <inheritdoc/>
    public bool IsDuplicateGroupCode(DbUpdateException exception) =>
        FindUniqueViolation(exception, message => GroupCodeColumns.All(c => message.Contains(c, StringComparison.Ordinal)));

    /// <inheritdoc/>
    public bool IsDuplicateStatusCatalogRow(DbUpdateException exception) =>
        FindUniqueViolation(exception, static message =>
            TicketStatusCatalogTables.All.Any(t =>
                message.Contains(t + ".", StringComparison.Ordinal)));

    /// <summary>
    /// Walks the exception and its inner exceptions, returning true at the first SQLite UNIQUE
    /// failure whose message the predicate accepts, and false when none does.
    /// </summary>
    private static bool FindUniqueViolation(DbUpdateException exception, Func<string, bool> matches)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not SqliteException sqlite) continue;
            if (sqlite.SqliteErrorCode != 19) continue;
            if (!sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) continue;
            if (matches(sqlite.Message))
                return true;
        }
        return false;
    }
}
