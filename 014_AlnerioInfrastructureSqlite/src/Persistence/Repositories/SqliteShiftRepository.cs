/*
 * Queries shifts by branch and cash drawer, and counts a shift as open when its Status string
 * equals "Open". The existence check only asks whether a matching row exists. The loaders eagerly
 * include CashMovements, so each shift arrives with its movements in one query.
 */
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Domain.Shifts;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Repositories;

public class SqliteShiftRepository : SqliteRepositoryBase<Shift>, IShiftRepository
{
    public SqliteShiftRepository(SqliteDbContext dbContext) : base(dbContext)
    {
    }

    public async Task<bool> HasOpenShiftForDrawerAsync(Guid branchId, Guid drawerKey, CancellationToken ct = default)
    {
        // AnyAsync becomes an existence query, so no shift entities are loaded or tracked.
        return await DbSet.AnyAsync(s =>
            s.BranchId == branchId &&
            s.DrawerTerminalKey == drawerKey &&
            s.Status == "Open", ct);
    }

    public async Task<Shift?> GetByIdWithMovementsAsync(Guid id, CancellationToken ct = default)
    {
        return await DbSet
            .Include(s => s.CashMovements)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task<Shift?> GetCurrentOpenShiftForDrawerAsync(Guid branchId, Guid drawerKey, CancellationToken ct = default)
    {
        return await DbSet
            .Include(s => s.CashMovements)
            .FirstOrDefaultAsync(s =>
                s.BranchId == branchId &&
                s.DrawerTerminalKey == drawerKey &&
                s.Status == "Open", ct);
    }

    public async Task<List<Shift>> ListOpenShiftsForBranchAsync(Guid branchId, CancellationToken ct = default)
    {
        return await DbSet
            .Include(s => s.CashMovements)
            .Where(s => s.BranchId == branchId && s.Status == "Open")
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);
    }
}
