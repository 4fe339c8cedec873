using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts;

public static partial class ShiftPayments
{
    /// <summary>
    /// Changed sales the shift's report still has to account for. A day shift
    /// takes the per-till changes it owns. A per-till shift takes a sale when a
    /// Z report already carried it, or when its latest payment (or else the
    /// ticket itself) sits on this shift or on one that is already closed.
    /// </summary>
    public static IQueryable<Ticket> UnreportedChanges(
        ITenantDbContext db,
        Shift shift,
        bool includeUnclaimed = true)
    {
        // A shift that is not per-till reports the per-till changes it owns; unclaimed sales are
        // added only when includeUnclaimed is true.
        if (shift.Scope != ShiftScope.Terminal)
            return PerTillChanges(db, shift.BranchId, shift.Id, includeUnclaimed);

        // Copied to a local so the query captures a plain value rather than the shift entity.
        var shiftId = shift.Id;
        // The latest positive payment decides which shift owns the sale; refunds are ignored, and
        // a payment with no shift, or no payment at all, falls back to the ticket's own shift.
        return ChangedSales(db, shift.BranchId).Where(t => t.ReportedInZ
            || db.Shifts.Any(s => s.Id == (db.Payments
                    .Where(p => p.TicketId == t.Id && p.Amount > 0)
                    .OrderByDescending(p => p.PaidAt)
                    .Select(p => p.ShiftId ?? t.ShiftId)
                    .FirstOrDefault() ?? t.ShiftId)
                && (s.Id == shiftId || s.Status == "Closed")));
    }

    /// <summary>Sales no per-till close has reported yet.</summary>
    public static IQueryable<Ticket> UnclaimedChanges(ITenantDbContext db, Guid branchId)
        => PerTillChanges(db, branchId, owner: null, includeUnclaimed: true);

    /// <summary>Sales on the branch whose monetary or stock effect changed since they were rung.</summary>
    private static IQueryable<Ticket> ChangedSales(ITenantDbContext db, Guid branchId)
        => db.Tickets.Where(t => t.BranchId == branchId && t.SalesChanged);

    /// <summary>
    /// Changed sales a day shift accounts for: those rung on the owning shift, plus (when
    /// includeUnclaimed) those no Z report has carried yet.
    /// </summary>
    private static IQueryable<Ticket> PerTillChanges(
        ITenantDbContext db, Guid branchId, Guid? owner, bool includeUnclaimed)
        => ChangedSales(db, branchId).Where(t =>
            (owner != null && t.ShiftId == owner) || (includeUnclaimed && !t.ReportedInZ));

    /// <summary>
    /// The voided tickets a shift's report accounts for. A day shift takes the
    /// voids charged to it. A per-till shift also takes the voids on its own
    /// tickets that carry no void time, and every void on the branch that no
    /// shift has charged yet and that was made while it was open.
    /// </summary>
    public static IQueryable<Ticket> VoidedIn(ITenantDbContext db, Shift shift)
    {
        // Copied to locals so each query captures plain values rather than the shift entity.
        var shiftId = shift.Id;
        var voids = db.Tickets.Where(t => t.State == "Voided");

        // A day shift takes only the voids already charged to it.
        if (shift.Scope != ShiftScope.Terminal)
            return voids.Where(t => t.VoidShiftId == shiftId);

        var branchId = shift.BranchId;
        var tenantId = shift.TenantId;
        var from = shift.OpenedAt;
        var until = shift.ClosedAt;

        var ownTill = voids.Where(t => t.VoidShiftId == shiftId);
        // Voids with no void time cannot fall inside the time window below, so they go to the till
        // that rang them.
        var within = voids.Where(t =>
            t.TenantId == tenantId && t.ShiftId == shiftId && t.VoidShiftId == null
            && t.VoidedAt == null);

        // While the shift is open there is no end bound, so every later unclaimed void on the
        // branch counts.
        var unclaimed = until is null
            ? voids.Where(t => t.BranchId == branchId && t.VoidedAt >= from && t.VoidShiftId == null)
            : voids.Where(t => t.BranchId == branchId && t.VoidedAt >= from
                               && t.VoidedAt < until && t.VoidShiftId == null);

        // Concat keeps duplicates; the three sets are disjoint because ownTill needs a void shift,
        // and within needs no void time while unclaimed needs one.
        return ownTill.Concat(within).Concat(unclaimed);
    }

    /// <summary>
    /// Voids on the branch that no shift has charged yet, made from
    /// <paramref name="claimFrom"/> on. A <c>null</c> <paramref name="claimFrom"/>
    /// takes the whole backlog.
    /// </summary>
    public static IQueryable<Ticket> UnclaimedVoids(ITenantDbContext db, Guid branchId, DateTime? claimFrom)
        => db.Tickets.Where(t => t.State == "Voided" && t.BranchId == branchId
            && t.VoidShiftId == null && t.VoidedAt != null
            && (claimFrom == null || t.VoidedAt >= claimFrom));

    /// <summary>
    /// End of the branch's last closed per-till shift.
    /// </summary>
    public static async Task<DateTime?> PerTillVoidClaimFromAsync(
        ITenantDbContext db, Guid branchId, CancellationToken ct)
        => await db.Shifts.AsNoTracking()
            .Where(s => s.BranchId == branchId && s.Scope == ShiftScope.Terminal
                        && s.Status == "Closed" && s.ClosedAt != null)
            .MaxAsync(s => s.ClosedAt, ct);

    /// <summary>
    /// Charges the branch's unclaimed voids to the shift: on a per-till shift
    /// the ones made since it opened, on a day shift the ones made since the
    /// last per-till close. Returns how many were claimed.
    /// </summary>
    public static async Task<int> ClaimVoidsAsync(
        ITenantDbContext db, Shift shift, CancellationToken ct)
    {
        // A day shift claims from the last per-till close; with no such close the start is null
        // and it takes the whole backlog.
        var claimFrom = shift.Scope == ShiftScope.Terminal
            ? (DateTime?)shift.OpenedAt
            : await PerTillVoidClaimFromAsync(db, shift.BranchId, ct);
        var claimed = await UnclaimedVoids(db, shift.BranchId, claimFrom).ToListAsync(ct);
        foreach (var ticket in claimed)
            db.Entry(ticket).Property(t => t.VoidShiftId).CurrentValue = shift.Id;
        return claimed.Count;
    }
}
