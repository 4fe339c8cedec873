using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts.Queries;

/// <summary>
/// Builds one branch's trading-day summary: closed shifts from their stored snapshot, today's open
/// shifts recomputed live, plus today's sales not yet counted in a Z-report.
/// </summary>
public class GetShiftDaySummaryQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendars) : IRequestHandler<GetShiftDaySummaryQuery, ShiftDaySummaryDto>
{
    private readonly ICurrentTenantService _tenant = tenant;
    private readonly ITenantDbContext _db = db;
    private readonly IBusinessCalendarProvider _calendars = calendars;

    public async Task<ShiftDaySummaryDto> Handle(GetShiftDaySummaryQuery request, CancellationToken ct)
    {
        // An explicit branch on the request wins over the tenant's current branch; with neither,
        // the query refuses rather than summarising across branches.
        var branchId = request.BranchId ?? _tenant.BranchId
            ?? throw new DomainException("BRANCH_REQUIRED", "Choose the branch whose day to summarise.");

        var calendar = await _calendars.GetAsync(ct);
        var date = request.Date ?? calendar.Today();
        // The day is resolved through the business calendar, so the UTC window follows the
        // branch's own day boundaries, not midnight UTC.
        var (fromUtc, toUtc) = calendar.RangeUtc(date, date);

        var scope = await ShiftDrawers.ScopeOfAsync(_db, branchId, ct);

        // Completed shifts carry a denormalised snapshot (v56); the rest
        // recompute live so history survives a void or a policy flip.
        var closed = await _db.Shifts.AsNoTracking().Include(s => s.CashMovements)
            .Where(s => s.BranchId == branchId
                        && s.Status == "Closed"
                        && s.ClosedAt >= fromUtc && s.ClosedAt < toUtc)
            .OrderBy(s => s.ClosedAt)
            .ToListAsync(ct);

        // Both the open-shift list and the unclaimed bucket hinge on this, so a past date only
        // ever reports closed shifts.
        var isToday = date == calendar.Today();

        // "Currently open" only has a meaning for today — a past day's answer is
        // the shift that was open then, which by definition was already closed.
        var open = isToday
            ? await _db.Shifts.AsNoTracking().Include(s => s.CashMovements)
                .Where(s => s.BranchId == branchId && s.Status == "Open")
                .OrderBy(s => s.OpenedAt)
                .ToListAsync(ct)
            : [];

        var rows = new List<ShiftDaySummaryRowDto>();
        foreach (var shift in closed)
        {
            // A closed shift without a stored snapshot falls back to the legacy computation, so
            // older shifts still produce a row.
            var z = ZReportCalculator.ReadSnapshot(shift)
                ?? await ZReportCalculator.ComputeLegacyAsync(_db, shift, ct);
            rows.Add(Row(z, isLive: false));
        }
        foreach (var shift in open)
        {
            // stampLegacy is false here, since an open shift's figures are still moving and
            // nothing should be stamped on them yet.
            var z = await ZReportCalculator.ComputeAsync(_db, shift, ct, markReported: false);
            rows.Add(Row(z, isLive: true));
        }

        // Sales still pending the next Z. A drawer shift doesn't claim branch
        // reporting, so this bucket only applies on a branch day; an open branch
        // shift's live row already counts these sales, leaving the bucket its voids.
        var unclaimed = scope == ShiftScope.Branch && isToday
            ? await UnclaimedAsync(branchId, open.Any(s => s.Scope == ShiftScope.Branch), ct)
            : new ShiftDayUnclaimedDto(0, 0m, 0m, 0, 0m);

        // Cash totals take no unclaimed share because unclaimed sales belong to no drawer count;
        // live rows carry null actual cash and variance, which sum as zero.
        var totals = new ShiftDayTotalsDto(
            TotalSales: rows.Sum(r => r.TotalSales) + unclaimed.Sales,
            TaxCollected: rows.Sum(r => r.TaxCollected) + unclaimed.Tax,
            VoidCount: rows.Sum(r => r.VoidCount) + unclaimed.VoidCount,
            VoidTotal: rows.Sum(r => r.VoidTotal) + unclaimed.VoidTotal,
            ExpectedCash: rows.Sum(r => r.ExpectedCash),
            ActualCash: rows.Sum(r => r.ActualCash ?? 0m),
            Variance: rows.Sum(r => r.Variance ?? 0m));

        return new ShiftDaySummaryDto(date, branchId, scope, rows, unclaimed, totals, IsToday: isToday);
    }

    /// <summary>
    /// Actual cash and variance exist only once a drawer is counted, so live rows report them as
    /// null rather than as a zero variance.
    /// </summary>
    private static ShiftDaySummaryRowDto Row(ZReportDto z, bool isLive) => new(
        z.ShiftId, z.ShiftScope, z.DrawerTerminalId, z.DrawerName, z.CashierName,
        z.OpenedAt, z.ClosedAt, isLive, z.TicketCount, z.TotalSales, z.TaxCollected,
        z.VoidCount, z.VoidTotal, z.ExpectedCash,
        ActualCash: isLive ? null : z.ActualCash,
        Variance: isLive ? null : z.Variance);

    /// <summary>Sales taken since the last Z-count, resolved exactly as on the Z-report:
    /// net of credit notes and excluding anything an open drawer shift rang up.</summary>
    private async Task<ShiftDayUnclaimedDto> UnclaimedAsync(Guid branchId, bool salesLive, CancellationToken ct)
    {
        var claimFrom = await ShiftPayments.PerTillVoidClaimFromAsync(_db, branchId, ct);

        List<Ticket> changed = salesLive ? [] : await ShiftPayments.UnclaimedChanges(_db, branchId).AsNoTracking().ToListAsync(ct);

        var claimedVoids = await ShiftPayments.UnclaimedVoids(_db, branchId, claimFrom)
            .AsNoTracking().Select(t => t.VoidedTotal).ToListAsync(ct);

        // Sales and tax subtract what was already reported, so a ticket partly counted in an
        // earlier Z only adds its difference, and a reduced total can come out negative.
        return new ShiftDayUnclaimedDto(
            TicketCount: changed.Count(t => !t.ReportedInZ && Ticket.CountsAsSale(t.State)),
            Sales: changed.Sum(t => TicketSales(t) - t.ReportedSales),
            Tax: changed.Sum(t => TicketTax(t) - t.ReportedTax),
            VoidCount: claimedVoids.Count,
            VoidTotal: claimedVoids.Sum());
    }

    /// <summary>
    /// Tickets whose state doesn't count as a sale add nothing, which lets a previously reported
    /// amount come back off the total.
    /// </summary>
    private static decimal TicketSales(Ticket t) => Ticket.CountsAsSale(t.State) ? t.GrandTotal : 0m;
    private static decimal TicketTax(Ticket t) => Ticket.CountsAsSale(t.State) ? t.TotalTax : 0m;
}
