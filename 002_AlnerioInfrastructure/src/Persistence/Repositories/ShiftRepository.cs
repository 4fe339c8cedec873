/*
 * Queries shifts through the DbSet inherited from RepositoryBase, on the tenant context. A shift
 * counts as open only when its Status string equals "Open", matched together with the branch and
 * drawer terminal key. The methods that return shifts eager-load CashMovements, while the
 * existence check loads nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using Alnerio.Domain.Common;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.Shifts.Entities;

namespace Alnerio.Infrastructure.Persistence.Repositories;

/// <summary>
/// Repositorio EF Core para el aggregate raiz Shift + CashMovements navegacion.
/// </summary>
public class ShiftRepository : RepositoryBase<Shift>, IShiftRepository
{
    public ShiftRepository(TenantDbContext dbContext) : base(dbContext) { }

    public async Task<bool> HasOpenShiftForDrawerAsync(Guid branchId, Guid drawerKey, CancellationToken ct = default)
    {
        // AnyAsync becomes an EXISTS query, so it reports whether this branch's drawer has an open
        // shift without materializing any shift.
        return await DbSet.AnyAsync(
            s => s.BranchId == branchId
                && s.DrawerTerminalKey == drawerKey
                && s.Status == "Open",
            ct);
    }

    public async Task<Shift?> GetByIdWithMovementsAsync(Guid id, CancellationToken ct = default)
    {
        return await DbSet
            .Include(s => s.CashMovements)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task<Shift?> GetCurrentOpenShiftForDrawerAsync(Guid branchId, Guid drawerKey, CancellationToken ct = default)
    {
        // Returns null when the drawer has no open shift. When one exists, it comes back with its
        // cash movements already loaded.
        return await DbSet
            .Include(s => s.CashMovements)
            .FirstOrDefaultAsync(s =>
                s.BranchId == branchId
                && s.DrawerTerminalKey == drawerKey
                && s.Status == "Open",
            ct);
    }

    public async Task<List<Shift>> ListOpenShiftsForBranchAsync(Guid branchId, CancellationToken ct = default)
    {
        // Ordering by OpenedAt puts the earliest-opened shift first. The list is empty when the
        // branch has no open shifts.
        return await DbSet
            .Include(s => s.CashMovements)
            .Where(s => s.BranchId == branchId && s.Status == "Open")
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);
    }
}
