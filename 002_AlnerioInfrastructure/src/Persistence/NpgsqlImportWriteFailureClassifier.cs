using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Classifies the failure of an import write by the PostgreSQL error the store raised, and
/// names the constraint that refused it.
/// </summary>
public sealed class NpgsqlImportWriteFailureClassifier : Alnerio.Application.Import.IImportWriteFailureClassifier
{
    /// <summary>
    /// The first PostgresException in the chain decides; an exception with none maps to
    /// None through the null SqlState.
    /// </summary>
    public Alnerio.Application.Import.ImportWriteFailure Classify(Exception ex) => Find(ex)?.SqlState switch
    {
        // Serialization retry, deadlock.
        "40001" or "40P01" => Alnerio.Application.Import.ImportWriteFailure.LostRace,
        // Unique, foreign key, check.
        "23505" or "23503" or "23514" => Alnerio.Application.Import.ImportWriteFailure.Refused,
        _ => Alnerio.Application.Import.ImportWriteFailure.None,
    };

    /// <summary>
    /// Null when no PostgresException is found, or when the error names no constraint, as with a
    /// deadlock.
    /// </summary>
    public string? ConstraintOf(Exception ex) => Find(ex)?.ConstraintName;

    /// <summary>
    /// Returns the outermost PostgresException; deeper ones are not considered.
    /// </summary>
    private static PostgresException? Find(Exception? ex)
    {
        for (; ex != null; ex = ex.InnerException)
        {
            if (ex is PostgresException pg)
            {
                return pg;
            }
        }

        return null;
    }
}
