/*
 * Holds the EF Core plumbing shared by aggregate-root repositories. Derived repositories get the
 * SqliteDbContext, reach their entity set through DbSet, and inherit key lookup plus add and
 * remove tracking.
 */
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Repositories;

public abstract class SqliteRepositoryBase<T> : IRepository<T> where T : AggregateRoot
{
    protected SqliteRepositoryBase(SqliteDbContext dbContext)
    {
        DbContext = dbContext;
    }

    protected SqliteDbContext DbContext { get; }

    protected DbSet<T> DbSet => DbContext.Set<T>();

    public virtual async Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync returns an already-tracked entity without a query, loads no navigation
        // collections, and returns null when no row has the key.
        return await DbSet.FindAsync([id], ct);
    }

    /// <summary>
    /// Add and Remove only change tracking state, and nothing is written until SaveChanges runs on
    /// the context.
    /// </summary>
    public void Add(T aggregate)
    {
        DbSet.Add(aggregate);
    }

    public void Remove(T aggregate)
    {
        DbSet.Remove(aggregate);
    }
}
