using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Customers.Entities;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts;

/// <summary>
/// Which payments a shift reports on, and the cash in its drawer.
/// Totals-by-tender, cash-taken and the close itself must agree on this,
/// so it lives in one place.
/// </summary>
public static partial class ShiftPayments
{
    /// <summary>
    /// The payments a shift reports on: the ones recorded on it and, for a
    /// per-till shift, also the payments without a shift on the tickets
    /// rung on it.
    /// </summary>
    public static IQueryable<Payment> ForShift(ITenantDbContext db, Shift shift)
    {
        // Copied to a local so the query captures a plain value rather than the shift entity.
        var shiftId = shift.Id;
        var own = db.Payments.Where(p => p.ShiftId == shiftId);
        // A day shift reports only payments recorded on it; its payments without a shift come from
        // NoDrawerPaymentsAsync.
        if (shift.Scope != ShiftScope.Terminal)
            return own;

        var tenantId = shift.TenantId;
        // The two parts cannot overlap because the second takes only payments with no shift.
        return own.Concat(db.Tickets
            .Where(t => t.TenantId == tenantId && t.ShiftId == shiftId)
            .Join(db.Payments, t => t.Id, p => p.TicketId, (t, p) => new { t, p })
            .Where(x => x.p.ShiftId == null)
            .Select(x => x.p));
    }

    /// <summary>
    /// Payments without a drawer shift, reported by a day shift: once the
    /// shift is closed, the ones it claimed; while it is open, the branch's
    /// ones no close has claimed yet.
    /// </summary>
    public static async Task<List<Payment>> NoDrawerPaymentsAsync(
        ITenantDbContext db, Shift shift, CancellationToken ct)
    {
        // Only day shifts report no-drawer payments; per-till shifts pick up their shiftless
        // payments in ForShift.
        if (shift.Scope != ShiftScope.Branch) return [];
        var shiftId = shift.Id;
        // Once closed, the claimed set is fixed, so later unclaimed payments stay out of this
        // shift's report.
        if (shift.Status == "Closed")
            return await db.Payments.AsNoTracking()
                .Where(p => p.NoDrawerShiftId == shiftId)
                .ToListAsync(ct);

        var unclaimed = Unclaimed(db, shift.BranchId);
        return await unclaimed.AsNoTracking().ToListAsync(ct);
    }

    /// <summary>Closes the unclaimed no-drawer payments onto a closing day shift.</summary>
    public static Task<int> ClaimNoDrawerPaymentsAsync(
        ITenantDbContext db, Shift shift, CancellationToken ct)
    {
        // Only day shifts claim; a per-till shift returns zero without touching the database.
        if (shift.Scope != ShiftScope.Branch) return Task.FromResult(0);
        var shiftId = shift.Id;
        var unclaimed = Unclaimed(db, shift.BranchId);
        // Runs straight against the database, so it neither waits for SaveChanges nor updates
        // tracked Payment entities.
        return unclaimed.ExecuteUpdateAsync(
            s => s.SetProperty(p => p.NoDrawerShiftId, shiftId), ct);
    }

    /// <summary>
    /// A payment counts when its ticket has no shift or a shift that is not per-till; per-till
    /// tickets report their payments through ForShift instead.
    /// </summary>
    private static IQueryable<Payment> Unclaimed(ITenantDbContext db, Guid branchId) =>
        db.Payments.Where(p => p.ShiftId == null && p.NoDrawerShiftId == null
            && db.Tickets.Any(t => t.Id == p.TicketId && t.BranchId == branchId
                && (t.ShiftId == null
                    || !db.Shifts.Any(s => s.Id == t.ShiftId && s.Scope == ShiftScope.Terminal))));

    /// <summary>
    /// Cash physically in a shift's drawer: cash payments, plus cash account
    /// collections paid during the shift. Cash is the one tender that has a
    /// drawer.
    /// </summary>
    public static async Task<decimal> CashTakenAsync(ITenantDbContext db, Shift shift, CancellationToken ct)
    {
        // Refunds stored as negative amounts lower the cash total.
        var cashPayments = await ForShift(db, shift)
            .Where(p => p.PaymentType == "Cash")
            .SumAsync(p => p.Amount, ct);

        var cashCollections = await CashAccountCollectionsAsync(db, shift.Id, ct);

        return cashPayments + cashCollections;
    }

    /// <summary>
    /// Account collections that are not part of any sale — payments to a
    /// customer account recorded with no ticket.
    /// </summary>
    public static IQueryable<CustomerTransaction> StandaloneCollections(ITenantDbContext db) =>
        db.CustomerTransactions.Where(t => t.Type == Alnerio.Domain.Customers.Enums.TransactionType.Payment && t.TicketId == null);

    /// <summary>
    /// Cash account collections credited to a shift — the cash half of
    /// <see cref="CashTakenAsync"/>, so a report that knows which shift's
    /// money it is listing can check the drawer against the same number.
    /// </summary>
    public static Task<decimal> CashAccountCollectionsAsync(
        ITenantDbContext db, Guid shiftId, CancellationToken ct)
        => CashAccountCollectionsAsync(db, StandaloneCollections(db).Where(t => t.ShiftId == shiftId), ct);

    /// <summary>
    /// Sums the given collections that were paid with a cash tender. Amounts
    /// are stored in minor units.
    /// </summary>
    public static async Task<decimal> CashAccountCollectionsAsync(
        ITenantDbContext db, IQueryable<CustomerTransaction> collections, CancellationToken ct)
    {
        // The amounts are loaded and summed in memory, so an empty set gives zero.
        var minorUnits = await collections.AsNoTracking()
            .Join(db.PaymentMethods.AsNoTracking(),
                t => t.PaymentMethodId, pm => pm.Id,
                (t, pm) => new { t, pm })
            .Where(x => x.pm.TenderType == Alnerio.Domain.POS.Enums.PaymentType.Cash)
            .Select(x => x.t.Amount)
            .ToListAsync(ct);

        // Minor units to currency, for example 12345 becomes 123.45.
        return minorUnits.Sum() / 100.0m;
    }

    /// <summary>
    /// Touches an open shift's row so a record against it conflicts with a
    /// concurrent close. Does nothing when no shift is given.
    /// </summary>
    /// <exception cref="DomainException">(<c>SHIFT_CLOSED_CONCURRENTLY</c>)
    /// when the shift is no longer open.</exception>
    public static async Task PinOpenShiftAsync(ITenantDbContext db, Guid? shiftId, CancellationToken ct)
    {
        // A record with no shift has nothing to pin.
        if (shiftId is null) return;

        // Setting Status to itself writes the row without changing it, so this write and a
        // concurrent close collide on the same row.
        var pinned = await db.Shifts
            .Where(s => s.Id == shiftId.Value && s.Status == "Open")
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, x => x.Status), ct);
        // Zero rows means the shift is missing or no longer open.
        if (pinned == 0)
            throw new DomainException("SHIFT_CLOSED_CONCURRENTLY",
                "The shift closed while this was being recorded. Nothing was saved — try again.");
    }

    /// <summary>
    /// Touches the shift's row while it is still open, so a concurrent
    /// record against it conflicts with the close. False when the shift
    /// is no longer open.
    /// </summary>
    public static async Task<bool> LockForCloseAsync(ITenantDbContext db, Guid shiftId, CancellationToken ct)
    {
        // The same no-op self-assignment as in PinOpenShiftAsync, taken by the close so it
        // conflicts with records pinning the shift.
        var locked = await db.Shifts
            .Where(s => s.Id == shiftId && s.Status == "Open")
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, x => x.Status), ct);
        return locked > 0;
    }
}
