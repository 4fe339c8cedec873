using Alnerio.Application.Import;
using Microsoft.Data.Sqlite;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// The SQLite <see cref="IImportWriteFailureClassifier"/>: it walks the
/// exception chain for a <see cref="SqliteException"/> and classifies its
/// <c>SQLITE_BUSY</c> / <c>SQLITE_CONSTRAINT</c>.
/// </summary>
public sealed class SqliteImportWriteFailureClassifier : IImportWriteFailureClassifier
{
    /// <summary>
    /// Returns the first SqliteException in the chain, outermost first, so a wrapping
    /// DbUpdateException still reaches the provider error; null input or a chain without one yields
    /// null.
    /// </summary>
    private static SqliteException? Find(Exception? ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is SqliteException sqlite)
                return sqlite;
        }
        return null;
    }

    public ImportWriteFailure Classify(Exception? ex)
    {
        var sqlite = Find(ex);
        if (sqlite is null)
            return ImportWriteFailure.None;

        // SQLITE_BUSY (5) / SQLITE_LOCKED (6): a concurrent writer holds the write lock,
        // so a busy retry can succeed.
        if (sqlite.SqliteErrorCode is 5 or 6)
            return ImportWriteFailure.LostRace;

        // The refined SQLITE_CONSTRAINT codes CHECK (275), FOREIGNKEY (787),
        // PRIMARYKEY (1555) and UNIQUE (2067) are deterministic data conflicts
        // for the same input set — never retried.
        if (sqlite.SqliteExtendedErrorCode is 275 or 787 or 1555 or 2067)
        {
            // Any other constraint code, such as NOT NULL, falls through to None rather than
            // Refused.
            return ImportWriteFailure.Refused;
        }

        return ImportWriteFailure.None;
    }

    /// <summary>
    /// Returns the raw SQLite message, which names the violated columns; null when no
    /// SqliteException is in the chain.
    /// </summary>
    public string? ConstraintOf(Exception? ex) => Find(ex)?.Message;
}
