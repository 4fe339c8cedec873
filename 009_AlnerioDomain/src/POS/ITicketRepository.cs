using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Domain.POS;

public interface ITicketRepository : IRepository<Ticket>
{
    /// <summary>
    /// Each overload loads a different set of related data.
    /// </summary>
    Task<Ticket?> GetByIdWithAllAsync(Guid id, CancellationToken ct = default);
    Task<Ticket?> GetByIdWithOrderLinesAsync(Guid id, CancellationToken ct = default);
    Task<Ticket?> GetByIdWithPaymentsAsync(Guid id, CancellationToken ct = default);
    Task<Ticket?> GetByIdWithCalculationsAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Last used number for one (numerator, period) pair, or 0 when the pair
    /// has had nothing charged yet this period.
    /// </summary>
    /// <remarks>
    /// Nothing here excludes a transaction that is concurrently charging the
    /// same pair, so the result is not enough to assign a number.
    /// </remarks>
    Task<int> GetLastNumberAsync(
        Guid tenantId,
        Guid numeratorId,
        string periodKey,
        CancellationToken ct = default);
}
