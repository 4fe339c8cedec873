/*
 * Generic contract to load an aggregate root by id, add it, or remove it.
 */
namespace Alnerio.Domain.Common;

public interface IRepository<T> where T : AggregateRoot
{
    Task<T> GetByIdAsync(Guid id, CancellationToken ct = default);
    void Add(T aggregate);
    void Remove(T aggregate);
}
