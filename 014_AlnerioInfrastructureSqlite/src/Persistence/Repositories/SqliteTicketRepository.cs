/*
 * Loads tickets with different sets of child collections eagerly included, so callers fetch only
 * the object graph an operation needs. It also reads the highest ticket number already stored for
 * a tenant, numerator and period.
 */
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Repositories;

public class SqliteTicketRepository : SqliteRepositoryBase<Ticket>, ITicketRepository
{
    public SqliteTicketRepository(SqliteDbContext dbContext) : base(dbContext)
    {
    }

    public async Task<Ticket?> GetByIdWithAllAsync(Guid id, CancellationToken ct = default)
    {
        // EF Core loads all five collections in a single query by default, unless the context is
        // configured otherwise.
        return await DbSet
            .Include(t => t.OrderLines)
                .ThenInclude(o => o.Modifiers)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<Ticket?> GetByIdWithOrderLinesAsync(Guid id, CancellationToken ct = default)
    {
        return await DbSet
            .Include(t => t.OrderLines)
                .ThenInclude(o => o.Modifiers)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Order lines, calculations and other collections stay unloaded here, so code using this
    /// ticket must touch only Payments.
    /// </summary>
    public async Task<Ticket?> GetByIdWithPaymentsAsync(Guid id, CancellationToken ct = default)
    {
        return await DbSet
            .Include(t => t.Payments)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<Ticket?> GetByIdWithCalculationsAsync(Guid id, CancellationToken ct = default)
    {
        return await DbSet
            .Include(t => t.Calculations)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<int> GetLastNumberAsync(Guid tenantId, Guid numeratorId, string periodKey, CancellationToken ct = default)
    {
        // Returns the highest TicketNumber for the tenant, numerator and period key, or 0 when
        // nothing matches. For example, with tickets 1, 2 and 3 in a period it returns 3, and an
        // empty period returns 0.
        return await DbSet
            .Where(t => t.TenantId == tenantId && t.TicketNumeratorId == numeratorId && t.PeriodKey == periodKey)
            .OrderByDescending(t => t.TicketNumber)
            .Select(t => t.TicketNumber)
            .FirstOrDefaultAsync(ct);
    }
}
