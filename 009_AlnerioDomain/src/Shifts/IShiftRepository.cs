/*
 * Extends the generic shift repository with drawer and branch queries: whether a drawer has an
 * open shift, a shift loaded with its movements, the drawer's current open shift, and a branch's
 * open shifts.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Shifts.Aggregates;

namespace Alnerio.Domain.Shifts;

public interface IShiftRepository : IRepository<Shift>
{
    Task<bool> HasOpenShiftForDrawerAsync(Guid branchId, Guid drawerKey, CancellationToken ct = default);
    Task<Shift?> GetByIdWithMovementsAsync(Guid id, CancellationToken ct = default);
    Task<Shift?> GetCurrentOpenShiftForDrawerAsync(Guid branchId, Guid drawerKey, CancellationToken ct = default);
    Task<List<Shift>> ListOpenShiftsForBranchAsync(Guid branchId, CancellationToken ct = default);
}
