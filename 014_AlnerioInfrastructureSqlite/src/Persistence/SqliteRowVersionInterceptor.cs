using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// Increments the RowVersion (uint) shadow property on any modified entity
/// that defines a RowVersion. Runs per save so concurrent updates result in
/// the second winner's save observing a matching original-value pair and
/// failing the optimistic concurrency check cleanly.
/// </summary>
public class SqliteRowVersionInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        IncrementRowVersions(eventData);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        IncrementRowVersions(eventData);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// Only Modified entries are bumped; Added rows keep whatever RowVersion they were given, and
    /// Deleted rows are left untouched.
    /// </summary>
    private static void IncrementRowVersions(DbContextEventData eventData)
    {
        if (eventData.Context is null) return;

        foreach (var entry in eventData.Context.ChangeTracker.Entries().Where(e => e.State == EntityState.Modified))
        {
            var prop = entry.Metadata.FindProperty("RowVersion");
            if (prop is null) continue;
            // Properties named RowVersion with any other CLR type are skipped, so the uint cast
            // below cannot fail.
            if (prop.ClrType != typeof(uint)) continue;

            // A null current value counts as 0, so the first save writes 1; uint.MaxValue + 1
            // wraps to 0 in the default unchecked context.
            var current = (uint)(entry.CurrentValues[prop] ?? 0u);
            entry.CurrentValues[prop] = current + 1u;
        }
    }
}
