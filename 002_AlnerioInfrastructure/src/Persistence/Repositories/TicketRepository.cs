using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;

namespace Alnerio.Infrastructure.Persistence.Repositories;

/// <summary>
/// Repositorio EF Core para Ticket con navegación cargada.
/// </summary>
public class TicketRepository : RepositoryBase<Ticket>, ITicketRepository
{
    public TicketRepository(TenantDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// Obtiene un ticket con todas sus navigation collections para recálculo.
    /// </summary>
    public async Task<Ticket?> GetByIdWithAllAsync(Guid id, CancellationToken ct = default)
    {
        // Loads lines with their modifiers, payments, calculations, links and tags in one query,
        // because a recalculation on a partly loaded ticket would see empty collections.
        return await DbSet
            .Include(t => t.OrderLines)
                .ThenInclude(o => o.Modifiers)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Obtiene un ticket con la colección completa de OrderLines cargada
    /// (incluye OrderLineModifiers).
    /// </summary>
    public async Task<Ticket?> GetByIdWithOrderLinesAsync(Guid id, CancellationToken ct = default)
    {
        // ThenInclude is needed so each line's Modifiers are filled, not just the lines.
        return await DbSet
            .Include(t => t.OrderLines)
                .ThenInclude(o => o.Modifiers)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Obtiene un ticket con la colección completa de Payments cargada.
    /// </summary>
    public async Task<Ticket?> GetByIdWithPaymentsAsync(Guid id, CancellationToken ct = default)
    {
        // Only Payments is loaded; other collections on the returned ticket stay empty.
        return await DbSet
            .Include(t => t.Payments)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Obtiene un ticket con la colección completa de Calculations cargada.
    /// </summary>
    public async Task<Ticket?> GetByIdWithCalculationsAsync(Guid id, CancellationToken ct = default)
    {
        // Only Calculations is loaded; lines and payments are not.
        return await DbSet
            .Include(t => t.Calculations)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Obtiene el último número de ticket usado en un período (para generar secuencia).
    /// </summary>
    public async Task<int> GetLastNumberAsync(Guid tenantId, Guid numeratorId, string periodKey, CancellationToken ct = default)
    {
        // Returns 0 when the numerator has no tickets in that period, so the next number starts at
        // 1. Two concurrent callers can read the same value, for example both read 41 and both
        // pick 42.
        return await DbSet
            .Where(t => t.TenantId == tenantId && t.TicketNumeratorId == numeratorId && t.PeriodKey == periodKey)
            .OrderByDescending(t => t.TicketNumber)
            .Select(t => t.TicketNumber)
            .FirstOrDefaultAsync(ct);
    }
}
