using System.Linq;
using Alnerio.Application.Settings.WorkflowBundles;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// PostgreSQL/Npgsql vendor implementation of <see cref="IWorkflowBundleCollisionDetector"/>.
/// Detects lost races under concurrent bundle saves:
/// <list type="bullet">
///   <item>
///     <description>
///       A unique violation on one of the workflow bundle tables
///       (<see cref="WorkflowBundleTables.All"/>), e.g. when two concurrent
///       saves compute the same version number.
///     </description>
///   </item>
///   <item>
///     <description>
///       Postgres serialization failures (SQLSTATE 40001) for <c>Serializable</c>
///       isolation transactions.
///     </description>
///   </item>
/// </list>
/// </summary>
public class NpgsqlWorkflowBundleCollisionDetector : IWorkflowBundleCollisionDetector
{
    /// <summary>
    /// Accepts any exception, not just DbUpdateException, so a failed commit or a raw Npgsql error
    /// on the transaction is also checked.
    /// </summary>
    public bool IsLostRace(System.Exception exception)
    {
        for (var ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is not PostgresException pg) continue;

            // A 40001 counts as a lost race whatever table is involved, so a retry-worthy
            // serialization failure is never missed.
            if (pg.SqlState == PostgresErrorCodes.SerializationFailure)
                return true;

            // A unique violation counts only on a bundle table; one elsewhere, or with no table
            // name, is left for the caller as a real error.
            if (pg.SqlState == PostgresErrorCodes.UniqueViolation
                && pg.TableName is not null
                && WorkflowBundleTables.All.Contains(pg.TableName, System.StringComparer.Ordinal))
                return true;
        }

        return false;
    }
}
