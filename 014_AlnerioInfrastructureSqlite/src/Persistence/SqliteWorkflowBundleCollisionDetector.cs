/*
 * Reports a lost race when some exception in the chain, starting from any exception type, is a
 * SQLite UNIQUE failure naming a column of a table in WorkflowBundleTables.All.
 */
using Microsoft.Data.Sqlite;
using Alnerio.Application.Settings.WorkflowBundles;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

public class SqliteWorkflowBundleCollisionDetector : IWorkflowBundleCollisionDetector
{
    /// <inheritdoc/>
    public bool IsLostRace(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not SqliteException sqlite) continue;
            if (sqlite.SqliteErrorCode != 19) continue;
            if (!sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) continue;
            // The dot keeps a table name from matching a longer name that begins with it.
            if (WorkflowBundleTables.All.Any(t => sqlite.Message.Contains(t + ".", StringComparison.Ordinal)))
                return true;
        }
        return false;
    }
}
