using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Establishes that a routing write collided with its own uniqueness index, by the
/// server's error code and the index's name, through any wrapper.
///
/// The code alone would match every unique violation in the model; the name is the test.
/// </summary>
public class NpgsqlRoutingCollisionDetector : Alnerio.Application.Printing.IRoutingCollisionDetector
{
    public bool IsRoutingCollision(DbUpdateException exception)
    {
        // Each method tests one index by its exact name, so a routing collision is never reported
        // as a printer-name or rule-scope one.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // The index name carries its table and columns; renaming the index in a migration
            // silently turns this into false.
            if (current is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg
                && string.Equals(pg.ConstraintName, "IX_printer_routings_TenantId_PrinterId_CategoryId", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc/>
    public bool IsPrinterNameCollision(DbUpdateException exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg
                && string.Equals(pg.ConstraintName, "IX_printers_TenantId_BranchId_Name", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc/>
    public bool IsRuleScopeCollision(DbUpdateException exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // This name is lower case unlike its siblings; ordinal comparison requires the
            // database name to match that casing.
            if (current is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg
                && string.Equals(pg.ConstraintName, "ix_rule_departments_pair", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
