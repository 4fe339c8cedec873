using Alnerio.Application.Printing.Issuance;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Tells a lost race on one of the issuance indexes apart from any other refusal of the
/// store, by the error code and the index's name.
///
/// A match on the code alone would match every unique index in the model, so the name is the
/// test. The message is not matched anywhere: it changes with the provider, the locale, and
/// the database version.
/// </summary>
public class NpgsqlReceiptIssuanceCollisionDetector : IReceiptIssuanceCollisionDetector
{
    /// <summary>SQLSTATE 23505, unique violation.</summary>
    const string UniqueViolation = "23505";

    /// <summary>Serialization retry (40001) and deadlock (40P01): the database asking a
    /// transaction to run again.</summary>
    static readonly string[] Transient = { "40001", "40P01" };

    /// <summary>The index on the submission identity.</summary>
    const string DedupIndex = "UX_receipt_issuances_dedup";

    /// <summary>The index on one revision per ticket.</summary>
    const string RevisionIndex = "UX_sale_revisions_ticket_revision";

    /// <inheritdoc/>
    public IssuanceCollision Classify(DbUpdateException exception)
    {
        // Keeps walking after a unique violation on another index, so a deeper match on a known
        // index still wins.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // Only unique violations are classified here; transient codes are handled by
            // IsRetryable.
            if (current is not PostgresException { SqlState: UniqueViolation } pg)
            {
                continue;
            }

            // Dedup is tested before the revision index; the first matching exception in the chain
            // decides the result.
            if (string.Equals(pg.ConstraintName, DedupIndex, StringComparison.Ordinal))
            {
                return IssuanceCollision.Dedup;
            }

            if (string.Equals(pg.ConstraintName, RevisionIndex, StringComparison.Ordinal))
            {
                return IssuanceCollision.Revision;
            }
        }

        return IssuanceCollision.None;
    }

    /// <inheritdoc/>
    public bool IsRetryable(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // Any PostgresException in the chain with 40001 or 40P01 makes the write retryable,
            // whatever its depth.
            if (current is PostgresException pg && Array.Exists(Transient, code => pg.SqlState == code))
            {
                return true;
            }
        }

        return false;
    }
}
