using System;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Generic repository base that wraps an EF Core <see cref="DbSet{T}"/> and
/// exposes the canonical <see cref="IRepository{T}"/> operations. Concrete
/// repositories inherit this and add aggregate-specific queries.
/// </summary>
public abstract class RepositoryBase<T> : IRepository<T> where T : Alnerio.Domain.Common.AggregateRoot
{
    protected RepositoryBase(TenantDbContext dbContext)
    {
        DbContext = dbContext;
    }

    protected TenantDbContext DbContext { get; }
    protected DbSet<T> DbSet => DbContext.Set<T>();

    /// <summary>
    /// FindAsync returns an entity already tracked by this context without querying, and null when
    /// the id is absent.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await DbSet.FindAsync(new object[] { id }, ct);

    /// <summary>
    /// Add and Remove only change tracking; nothing reaches the database until the context saves.
    /// </summary>
    public void Add(T aggregate) => DbSet.Add(aggregate);
    public void Remove(T aggregate) => DbSet.Remove(aggregate);
}
