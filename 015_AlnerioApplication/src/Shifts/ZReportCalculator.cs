using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts;

/// <summary>
/// The single, uniform Z-report computation shared by the close flow
/// (<c>CloseShiftHandler</c>) and the read-only EOD preview (<c>EndOfDayReportQueryHandler</c>).
///
/// A shift reports every ticket that has changed state since it last reported, so a
/// later correction is a delta:
/// <list type="bullet">
///   <item><description><b>Not yet reported</b> — a sale closed since the last report. It is counted
///   in full; <see cref="Ticket.ReportedInZ"/> goes <c>false → true</c>.</description></item>
///   <item><description><b>Already reported, then amended</b> — RMA'd, ticket-adjusted, or
///   re-taxed after the report. Only the difference is counted. <see cref="Ticket.ReportedInZ"/>
///   stays <c>true</c>.</description></item>
/// </list>
/// </summary>
public static class ZReportCalculator
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Snapshots must be read with
    /// the same options they were written with.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Compute the end-of-day report for the shift, and — when <paramref name="markReported"/>
    /// is set — report out exactly what was counted.
    ///
    /// Call with <c>markReported: true</c> <b>once, when the close commits</b>.
    /// </summary>
    public static async Task<ZReportDto> ComputeAsync(
        ITenantDbContext db,
        Domain.Shifts.Aggregates.Shift shift,
        CancellationToken ct,
        bool markReported = false,
        bool includeUnclaimed = true)
    {
        var unreported = ShiftPayments.UnreportedChanges(db, shift, includeUnclaimed)
            .Include(t => t.Calculations);
        // Tracking is needed only when marking, since MarkReportedInZ must mutate entities the
        // caller saves with the close. The read-only preview loads untracked and changes nothing.
        var changed = markReported ? await unreported.ToListAsync(ct) : await unreported.AsNoTracking().ToListAsync(ct);

        // Only tickets never reported that still count as sales make the ticket count. Amendments
        // to reported tickets move the totals but never the count.
        var newlyClosed = changed.Where(t => !t.ReportedInZ && Ticket.CountsAsSale(t.State)).ToList();

        // A ticket that no longer counts as a sale contributes nothing.
        static decimal SaleTotal(Ticket t) => Ticket.CountsAsSale(t.State) ? t.GrandTotal : 0m;
        static decimal SaleTax(Ticket t) => Ticket.CountsAsSale(t.State) ? t.TotalTax : 0m;

        var figures = new SalesFigures(
            newlyClosed.Count,
            changed.Sum(t => SaleTotal(t) - t.ReportedSales),
            changed.Sum(t => SaleTax(t) - t.ReportedTax),
            changed.Where(t => t.ReportedInZ).Sum(t => SaleTotal(t) - t.ReportedSales),
            newlyClosed,
            changed
                .Where(t => t.ReportedInZ && SaleTotal(t) != t.ReportedSales)
                .OrderBy(t => t.CreatedAt)
                .Select(t => new ZAdjustmentTicketDto(t.Id, t.DisplayNumber, SaleTotal(t) - t.ReportedSales))
                .ToList());

        if (markReported)
        {
            // This runs after the figures are built from the same list, so exactly the tickets
            // counted are marked and nothing loaded is skipped.
            foreach (var ticket in changed) { ticket.MarkReportedInZ(); }
        }

        // includeUnclaimed also decides whether a day-scoped shift pulls in the day's no-drawer
        // payments.
        return await BuildAsync(db, shift, figures, ct, includeUnclaimed);
    }

    /// <summary>
    /// Every ticket closed on the shift, reported or not — for historic shifts whose snapshot
    /// predates correction handling.
    /// </summary>
    public static async Task<ZReportDto> ComputeLegacyAsync(
        ITenantDbContext db, Domain.Shifts.Aggregates.Shift shift, CancellationToken ct)
    {
        var paidTickets = await db.Tickets.AsNoTracking()
            .Include(t => t.Calculations)
            .Where(t => t.ShiftId == shift.Id && (t.State == "Paid" || t.State == "Closed"))
            .ToListAsync(ct);

        // Everything here counts as a new sale, so adjustments are zero and no adjustment tickets
        // are listed.
        var figures = new SalesFigures(
            paidTickets.Count,
            paidTickets.Sum(t => t.GrandTotal),
            paidTickets.Sum(t => t.TotalTax),
            0m,
            paidTickets);

        // The legacy path never passes includeNoDrawer, so day-level collections are left out of
        // historic reports.
        return await BuildAsync(db, shift, figures, ct);
    }

    private static async Task<ZReportDto> BuildAsync(
        ITenantDbContext db, Domain.Shifts.Aggregates.Shift shift, SalesFigures figures, CancellationToken ct, bool includeNoDrawer = false)
    {
        // The legacy path fills Sales with every paid ticket, while ComputeAsync passes only newly
        // closed ones. Void figures below follow whichever set was passed.
        var (paidTicketCount, totalSales, taxCollected, salesAdjustments, paidTickets, _) = figures;

        // Shift-scoped sums. The actual drawer count (ActualCash) and the closing cash-out
        // Pulls are already shift-scoped at source; tender movements and the variance are too.
        //
        // Only cash collects in a drawer, so only cash is "expected" there. (Sales are recorded
        // exactly once, on the ticket, never via the payment rows.)
        var shiftPayments = await ShiftPayments.ForShift(db, shift).AsNoTracking().ToListAsync(ct);

        var cashCollected = shiftPayments.Where(p => p.PaymentType == "Cash").Sum(p => p.Amount);
        var electronicCollected = shiftPayments.Where(p => p.PaymentType == "Electronic").Sum(p => p.Amount);
        var otherCollected = shiftPayments.Where(p => p.PaymentType is not ("Cash" or "Electronic")).Sum(p => p.Amount);

        // The day's whole-desk collections, for a day-scoped shift. EOD has to count them;
        // Close's own preview asks for only the by-this-shift one.
        var noDrawerPayments = shift.Scope == Domain.Shifts.ShiftScope.Branch && includeNoDrawer
            ? await ShiftPayments.NoDrawerPaymentsAsync(db, shift, ct)
            : [];

        // Those collections by tender, reported on their own.
        var dayCollected = shift.Scope == Domain.Shifts.ShiftScope.Branch && includeNoDrawer
            ? (decimal?)noDrawerPayments.Where(p => p.PaymentType == "Electronic").Sum(p => p.Amount)
            : null;
        var dayCollectedCash = shift.Scope == Domain.Shifts.ShiftScope.Branch && includeNoDrawer
            ? (decimal?)noDrawerPayments.Where(p => p.PaymentType == "Cash").Sum(p => p.Amount)
            : null;
        var dayCollectedOther = shift.Scope == Domain.Shifts.ShiftScope.Branch && includeNoDrawer
            ? (decimal?)noDrawerPayments.Where(p => p.PaymentType is not ("Cash" or "Electronic")).Sum(p => p.Amount)
            : null;

        // Day-level electronic and other collections join the shift tender totals, but day-level
        // cash does not, because it never entered this drawer.
        if (shift.Scope == Domain.Shifts.ShiftScope.Branch && includeNoDrawer)
        {
            electronicCollected += dayCollected!.Value;
            otherCollected += dayCollectedOther!.Value;
        }

        // Negative payment rows are change given back. They are negated so the total and count are
        // positive, and no-drawer rows are included when loaded.
        var changes = shiftPayments.Concat(noDrawerPayments).Where(p => p.Amount < 0).Select(p => -p.Amount).ToList();

        var cashIn = shift.CashMovements.Where(c => c.Type == "CashIn").Sum(c => c.Amount);
        var cashOut = shift.CashMovements.Where(c => c.Type == "CashOut").Sum(c => c.Amount);
        decimal heldBack =
            await ShiftPayments.CashAccountCollectionsAsync(db, shift.Id, ct);

        // Cash paid out to, and refunded by, suppliers through a drawer movement on this shift.
        var supplierCashPaid = await db.SupplierTransactions.AsNoTracking()
            .Where(t => t.ShiftId == shift.Id &&
                        t.CashMovementId != null &&
                        t.Type == "Payment")
            .Select(t => t.Amount)
            .ToListAsync(ct);

        var supplierCashRefunded = await db.SupplierTransactions.AsNoTracking()
            .Where(t => t.ShiftId == shift.Id &&
                        t.CashMovementId != null &&
                        t.Type == "Refund")
            .Select(t => t.Amount)
            .ToListAsync(ct);

        // Expected drawer cash counts only cash tenders, cash-account collections, and manual
        // movements. Day-level cash from no-drawer payments is reported in dayCollectedCash but is
        // never added here.
        var expectedBalance = shift.OpeningBalance + cashCollected + heldBack + cashIn - cashOut;

        // A shift closed before ExpectedBalance was persisted still carries ActualCash,
        // so the true variance survives even though the expected figure did not.
        var actualCash = shift.ActualCash ?? 0m;
        // Variance prefers the stored figure, and only a shift without one falls back to counted
        // minus expected. With no count, actualCash is 0, so an expected 250.00 yields a variance
        // of -250.00.
        var variance = shift.Variance ?? (actualCash - expectedBalance);

        // Cash the customer was owed back on Voids (ticket voids, and value voids off a
        // ticket). It compensates a charge already in a sale, so it never lowers sales.
        var voidCalcs = paidTickets
            .SelectMany(t => t.Calculations)
            .Where(c => !c.IsTax && c.Amount < 0)
            .ToList();

        var voidRefundCount = voidCalcs.Count;
        var voidRefundTotal = Math.Abs(voidCalcs.Sum(c => c.Amount));

        var unclaimedVoidTotals = await ShiftPayments.VoidedIn(db, shift)
            .AsNoTracking()
            .Select(t => t.VoidedTotal)
            .ToListAsync(ct);

        var unclaimedVoidCount = unclaimedVoidTotals.Count;
        var unclaimedVoidRefund = unclaimedVoidTotals.Sum();

        // Customer transaction amounts are integer minor units. The cast to decimal before
        // dividing by 100 keeps the cents, so 1250 becomes 12.50.
        var rmaCustomerCredits = (decimal)(
            await db.CustomerTransactions.Where(t => t.ShiftId == shift.Id && t.Type == Domain.Customers.Enums.TransactionType.Charge)
                .SumAsync(t => t.Amount, ct)
            - await db.CustomerTransactions.Where(t => t.ShiftId == shift.Id && t.Type == Domain.Customers.Enums.TransactionType.Refund)
                .SumAsync(t => t.Amount, ct)) / 100m;

        var rmaCreditsPaid = (decimal)
            await db.CustomerTransactions.Where(t => t.ShiftId == shift.Id && t.Type == Domain.Customers.Enums.TransactionType.Payment)
                .SumAsync(t => t.Amount, ct) / 100m;

        var tillNames = await TillNamesAsync(db, shift, ct);

        var elapsed = (shift.ClosedAt ?? DateTime.UtcNow) - shift.OpenedAt;
        // Hours are taken from TotalHours, so a shift over a day shows 27:05, not 03:05. An open
        // shift is measured up to now in UTC.
        var shiftLength = $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}";

        return new ZReportDto(
            shift.Id,
            shift.OpenedAt,
            shift.ClosedAt,
            shiftLength,
            shift.UserId,
            paidTicketCount,
            totalSales,
            cashCollected,
            electronicCollected,
            otherCollected,
            shift.OpeningBalance,
            cashIn,
            cashOut,
            expectedBalance,
            actualCash,
            variance,
            voidRefundCount,
            voidRefundTotal,
            unclaimedVoidCount,
            unclaimedVoidRefund,
            taxCollected,
            rmaCustomerCredits,
            rmaCreditsPaid,
            heldBack,
            expectedBalance < 0m,
            await CashierNameAsync(db, shift.UserId, ct),
            salesAdjustments,
            -supplierCashPaid.Sum() / 100m,
            supplierCashPaid.Count,
            supplierCashRefunded.Sum() / 100m,
            supplierCashRefunded.Count,
            shift.Scope.ToString(),
            shift.DrawerTerminalId,
            shift.DrawerTerminalId is { } drawerIdForLabel
                ? tillNames.GetValueOrDefault(drawerIdForLabel)
                : null,
            shift.TerminalId is { } openedIdForLabel
                ? tillNames.GetValueOrDefault(openedIdForLabel)
                : null,
            figures.AdjustmentTickets,
            changes.Sum(),
            changes.Count,
            dayCollected,
            dayCollectedOther,
            dayCollectedCash);

    }

    /// <summary>
    /// The terminal names for a shift's two till links. One batched lookup, so a shift with
    /// both links set costs a single round trip; a shift with neither costs none.
    /// </summary>
    private static async Task<Dictionary<Guid, string>> TillNamesAsync(
        ITenantDbContext db, Domain.Shifts.Aggregates.Shift shift, CancellationToken ct)
    {
        // Null links are dropped and a shared id is deduplicated, so both links pointing to one
        // till query it once.
        var ids = new[] { shift.DrawerTerminalId, shift.TerminalId }.OfType<Guid>().Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }

        return await db.Terminals.AsNoTracking()
            .Where(t => ids.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
    }

    /// <summary>
    /// The report the shift closed with, if one was frozen.
    /// Null for an open shift and for a closed one whose numbers were never frozen.
    /// </summary>
    public static ZReportDto? ReadSnapshot(Domain.Shifts.Aggregates.Shift shift)
        => string.IsNullOrWhiteSpace(shift.ZReportSnapshot)
            ? null
            : JsonSerializer.Deserialize<ZReportDto>(shift.ZReportSnapshot, SnapshotJson);

    /// <summary>
    /// The report, frozen for the record. Called once, when the close commits, so an old
    /// shift's EOD reads this instead of a recomputation the present has since outgrown.
    /// </summary>
    public static string WriteSnapshot(ZReportDto report)
        => JsonSerializer.Serialize(report, SnapshotJson);

    public static async Task<string?> CashierNameAsync(
        ITenantDbContext db, Guid userId, CancellationToken ct)
        => await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The money figures of a report — gross sales, tax, and the paid tickets behind them.
    ///
    /// <see cref="ComputeAsync"/> shapes these from the tickets that changed since the
    /// previous report; <see cref="ComputeLegacyAsync"/> lets them stand for every paid
    /// ticket on the shift. Sharing the result shape means the balance, variance, tender,
    /// void and credit figures around it are defined once.
    /// </summary>
    private sealed record SalesFigures(
        int TicketCount,
        decimal TotalSales,
        decimal TaxCollected,
        decimal SalesAdjustments,
        List<Ticket> Sales,
        IReadOnlyList<ZAdjustmentTicketDto>? AdjustmentTickets = null);

}
