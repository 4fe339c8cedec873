using System.Linq;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// PostgreSQL/Npgsql vendor implementation of <see cref="ITicketStatusCollisionDetector"/>.
///
/// All methods map a duplicate-slot unique violation to <c>true</c> by matching the
/// SQLSTATE <c>23505</c> AND the precisely named unique index (or, for catalog rows,
/// the catalog table), so an unrelated constraint failure (FK, NOT NULL, …) or a
/// transient error yields <c>false</c>.
///
/// <c>IX_ticket_status_values_TicketId_GroupId</c> → duplicate status value;
/// <c>IX_ticket_state_groups_TenantId_Code</c> → duplicate group code;
/// any table in <see cref="TicketStatusCatalogTables.All"/> → duplicate catalog row.
/// </summary>
public class NpgsqlTicketStatusCollisionDetector : ITicketStatusCollisionDetector
{
    /// <summary>
    /// Only a repeated TicketId and GroupId pair maps to true; other unique indexes on the status
    /// values table return false.
    /// </summary>
    public bool IsDuplicateValue(DbUpdateException exception)
        => FindUniqueViolation(exception, pg =>
            pg.ConstraintName == "IX_ticket_status_values_TicketId_GroupId");

    public bool IsDuplicateGroupCode(DbUpdateException exception)
        => FindUniqueViolation(exception, pg =>
            pg.ConstraintName == "IX_ticket_state_groups_TenantId_Code");

    /// <summary>
    /// Matches by table, not index name, so any unique index on a catalog table counts; a violation
    /// with no reported table name never matches.
    /// </summary>
    public bool IsDuplicateStatusCatalogRow(DbUpdateException exception)
        => FindUniqueViolation(exception, pg =>
            // The target table of the violated constraint.
            pg.TableName is { } and var tn
            && TicketStatusCatalogTables.All.Contains(tn, System.StringComparer.Ordinal));

    /// <summary>
    /// Walks the whole InnerException chain because Npgsql's PostgresException is usually wrapped
    /// below the DbUpdateException; the predicate runs only for SQLSTATE 23505.
    /// </summary>
    private static bool FindUniqueViolation(DbUpdateException exception, System.Func<PostgresException, bool> matches)
    {
        for (System.Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg && matches(pg))
                return true;
        }
        return false;
    }
}
