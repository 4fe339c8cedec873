using Alnerio.Application.Common.Interfaces;
using Microsoft.Data.Sqlite;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// Decides whether an exception, or any of its inner exceptions, is SQLite reporting lock
/// contention (<c>SQLITE_BUSY</c> or <c>SQLITE_LOCKED</c>) rather than a genuine failure.
/// </summary>
public sealed class SqliteBusyDetector : IDatabaseBusyDetector
{
    public bool IsBusy(Exception exception)
    {
        // EF Core usually wraps the provider error, for example in a DbUpdateException, so the
        // whole inner-exception chain is searched.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is SqliteException
                {
                    SqliteErrorCode: 5 or 6
                })
            {
                // 5 = SQLITE_BUSY, 6 = SQLITE_LOCKED
                return true;
            }
        }

        return false;
    }
}
