using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Diagnostics;

/// <summary>
/// Marks one unit of work in which database-level failures are faults the caller prepared
/// for, so they are logged INFORMATION with the cause attributed instead of the duplicate
/// error-level provider wrapper, the raw DbUpdate* record and the exception middleware's
/// second record. The classification is the caller's (cross-tenant id probes match on SQLite
/// constraint codes; Postgres reports crossing rows as not-found), so detection stays behind
/// the data agent.
///
/// Scoped on an AsyncLocal, so it covers exactly the awaited unit of work — every DbContext
/// call, command, connection and transaction — and nothing else, including work that merely
/// shares the request. No scope, nothing is suppressed or relabelled.
/// </summary>
public static class ExpectedDatabaseFailure
{
    private const string CommandCategory = "Microsoft.EntityFrameworkCore.Database.Command";
    private const string UpdateCategory = "Microsoft.EntityFrameworkCore.Update";

    /// <summary>
    /// Each async flow gets its own copy, so a value set inside an awaited call does not leak back
    /// to the caller's flow.
    /// </summary>
    private static readonly AsyncLocal<Func<Exception, bool>?> Current = new();

    /// <summary>
    /// Opens a scope in which exceptions matching <paramref name="isExpected"/> count as
    /// expected; disposing it restores the scope that was current before.
    /// </summary>
    public static IDisposable Expect(Func<Exception, bool> isExpected)
    {
        // The scope records the previous predicate, so nested scopes restore the outer one when
        // disposed in reverse order.
        var previous = Current.Value;
        Current.Value = isExpected;
        return new Scope(previous);
    }

    /// <summary>True when any exception in the chain is one the current unit of work declared expected.</summary>
    public static bool IsExpected(Exception? exception)
    {
        var probe = Current.Value;
        if (probe is null || exception is null) return false;

        // Inner exceptions are walked as well, because the provider error sits inside
        // DbUpdateException.
        for (var e = exception; e is not null; e = e.InnerException)
            if (probe(e)) return true;
        return false;
    }

    /// <summary>
    /// Whether a framework log record at Warning or above belongs to an expected failure of the
    /// current unit of work: every command record while a scope is open, and update records whose
    /// exception the scope declared expected.
    /// </summary>
    public static bool IsExpectedLog(string category, LogLevel level, Exception? exception)
    {
        // Records below Warning are never touched, and without an open scope nothing is
        // relabelled.
        if (level < LogLevel.Warning || Current.Value is null) return false;

        return category switch
        {
            CommandCategory => true,
            UpdateCategory => IsExpected(exception),
            _ => false,
        };
    }

    private sealed class Scope(Func<Exception, bool>? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so it cannot restore an outdated predicate.
            if (_disposed) return;
            _disposed = true;
            Current.Value = previous;
        }
    }
}
