using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Establishes that a ticket insert that reached the database collided on the numbering
/// key, by the database's own error code and the index's name, not by matching message
/// text.
/// </summary>
public class NpgsqlNumberingCollisionDetector : Alnerio.Application.POS.Services.INumberingCollisionDetector
{
    /// <summary>
    /// Whether the exception is a unique-constraint violation of the ticket numbering key.
    /// </summary>
    /// <param name="exception">The exception the save raised, or a wrapper of it.</param>
    public bool IsNumberingCollision(DbUpdateException exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // The literal "23505" is the unique-violation code that
            // PostgresErrorCodes.UniqueViolation holds elsewhere in these files.
            if (current is PostgresException pg
                && pg.SqlState == "23505"
                && string.Equals(pg.ConstraintName, "ix_tickets_numbering_unique", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
