using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Mapping;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.ValueObjects;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// State rules shared by every ticket command.
/// </summary>
public static class TicketOperations
{
    public static void EnsureNotClosedOrVoided(Ticket ticket)
    {
        if (ticket.State == "Closed")
        {
            throw new DomainException("TICKET_CLOSED", "Cannot modify a closed ticket.");
        }

        if (ticket.State == "Voided")
        {
            throw new DomainException("TICKET_VOIDED", "Cannot modify a voided ticket.");
        }
    }

    /// <summary>
    /// Lines and discounts stay editable until the ticket is closed
    /// or voided — including after it is paid. Paying a ticket does not
    /// lock it.
    /// </summary>
    public static void EnsureModifiable(Ticket ticket) =>
        EnsureNotClosedOrVoided(ticket);

    /// <summary>
    /// POS operating state. Lines and discounts can be added to a ticket
    /// that is neither closed, voided nor Paid. The Paid check writes its
    /// own message so the register does not fall back to the generic one.
    /// </summary>
    public static void EnsureModifiableForSession(Ticket ticket)
    {
        EnsureNotClosedOrVoided(ticket);

        // Paid blocks additions only in a session. EnsureModifiable still lets a paid ticket be
        // edited.
        if (ticket.State == "Paid")
        {
            throw new DomainException(
                "TICKET_ALREADY_PAID",
                "Cannot add items or discounts to a fully-paid ticket. Reopen or refund it first.");
        }
    }

    // --- Concurrency: per-ticket critical section -----------
    //
    // The POS API is multi-terminal: several terminals can write to the
    // same ticket, and two writers on one ticket race between read and
    // save, so every totals write locks the ticket row first.
    // The lock is `ExecuteUpdateAsync` with an optimistic predicate:
    // affected-rows = 0 means another terminal changed it since this
    // request loaded it, and the caller gets CONCURRENCY_CONFLICT
    // instead of a stale snapshot overwriting it.
    public static async Task LockTicketForTotalsAsync(ITenantDbContext db, Ticket ticketInfo, CancellationToken ct)
    {
        // The update sets State to itself. This matters only for the row-count check in the Where
        // clause, which confirms the row still holds the State and TotalPaid this request loaded.
        var affected = await db.Tickets
            .Where(t => t.Id == ticketInfo.Id
                && t.State == ticketInfo.State
                && t.TotalPaid == ticketInfo.TotalPaid)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.State, t => t.State), ct);
        // Zero rows also results when the ticket Id no longer exists, and that case raises the
        // same conflict.
        if (affected == 0)
        {
            throw new DomainException(
                "CONCURRENCY_CONFLICT",
                "This ticket changed on another terminal. Reload it and try again.");
        }
    }

    /// <summary>
    /// Lock, recompute the lines subtotal, and refresh the non-tax
    /// calculation amounts against it. Returns the current subtotal.
    /// </summary>
    public static async Task<decimal> RecalculateActiveSubtotalUnderLockAsync(ITenantDbContext db, Ticket ticketInfo, CancellationToken ct)
    {
        // The lock comes before the recalculation, so the calculation amounts are refreshed only
        // for a ticket that has not changed since it was loaded.
        await LockTicketForTotalsAsync(db, ticketInfo, ct);
        return await RecalculateActiveSubtotalAsync(db, ticketInfo.Id, ct);
    }

    /// <summary>
    /// Sum of the ticket's active lines — everything that is not
    /// voided, cancelled, or a gifted free item. The change-tracker
    /// snapshot can be stale after an ExecuteUpdateAsync lock, so the
    /// money paths read the lines fresh here instead.
    /// </summary>
    private static async Task<decimal> LiveSubtotalAsync(ITenantDbContext db, Guid ticketId, CancellationToken ct) =>
        Math.Round(await db.OrderLines.Where(o => o.TicketId == ticketId
            && o.State != "Voided" && o.State != "Cancelled" && o.State != "Gifted")
            .SumAsync(o => o.TotalPrice, ct),
            2, MidpointRounding.AwayFromZero);

    public static async Task<decimal> RecalculateActiveSubtotalAsync(ITenantDbContext db, Guid ticketId, CancellationToken ct)
    {
        var subtotal = await db.OrderLines
            .Where(o => o.TicketId == ticketId && o.State != "Voided"
                && o.State != "Cancelled" && o.State != "Gifted")
            .SumAsync(o => o.TotalPrice, ct);

        // Rounding here matches LiveSubtotalAsync, so the two figures compare equal whenever the
        // lines are unchanged.
        var newSubtotal = Math.Round(subtotal, 2, MidpointRounding.AwayFromZero);

        var manualCalcs = await db.TicketCalculations
            .Where(c => c.TicketId == ticketId && !c.IsTax)
            .ToListAsync(ct);

        // With no manual calculations, nothing is written to the database. Only the rounded
        // subtotal is returned.
        if (manualCalcs.Count > 0)
        {
            var calcTypeIds = manualCalcs.Select(c => c.CalculationTypeId).Distinct().ToList();
            var calcTypes = await db.CalculationTypes.AsNoTracking()
                .Where(c => calcTypeIds.Contains(c.Id))
                .ToListAsync(ct);

            foreach (var calc in manualCalcs)
            {
                var calcTypeInfo = calcTypes.FirstOrDefault(c => c.Id == calc.CalculationTypeId);
                if (calcTypeInfo is null)
                {
                    if (calc.Rate.HasValue)
                    {
                        var rateValue = calc.Rate.GetValueOrDefault();
                        // A calculation whose type is missing falls back to its stored rate and is
                        // treated as a discount. Example: a rate of 10 on a subtotal of 85.00
                        // gives an Amount of -8.50. A negative subtotal counts as 0, so the amount
                        // can never turn positive.
                        calc.Amount = -Math.Round(Math.Max(0m, newSubtotal) * (rateValue / 100m), 2, MidpointRounding.AwayFromZero);
                    }
                }
                else if (!calcTypeInfo.IsSurcharge)
                {
                    calc.Amount = calcTypeInfo.CalculateSigned(newSubtotal);
                }
            }
            await db.SaveChangesAsync(ct);
        }

        return newSubtotal;
    }

    /// <summary>
    /// Persists recomputed totals under the ticket lock. The auto taxes are
    /// recomputed against the subtotal (re-read from the live lines when the
    /// caller's figure is stale), and the change is refused when it would
    /// make the total negative or drop it below what is already paid. An
    /// Open ticket whose payments now cover the total becomes Paid unless a
    /// timer is still running; a Paid ticket left owing more than a cent
    /// returns to Open. When zeroTotalSettles is set, a ticket with a zero
    /// total counts as settled even with nothing paid. Totals are written
    /// through the optimistic lock, and a raised balance is reported to the
    /// follow when one is supplied. Returns the ticket's new state.
    /// </summary>
    public static async Task<string> PersistRecalculatedTotalsAsync(
        ITenantDbContext db,
        AutoTaxService autoTaxService,
        Ticket ticketInfo,
        decimal newSubtotal,
        CancellationToken ct,
        bool zeroTotalSettles = false,
        TicketStatusFollow? follow = null)
    {
        await LockTicketForTotalsAsync(db, ticketInfo, ct);

        // The caller's subtotal may come from a stale change-tracker snapshot; when the live lines
        // disagree, the non-tax calculations are refreshed against the live figure before taxes
        // are applied.
        if (await LiveSubtotalAsync(db, ticketInfo.Id, ct) != newSubtotal)
        {
            newSubtotal = await RecalculateActiveSubtotalAsync(db, ticketInfo.Id, ct);
        }

        var taxResult = await autoTaxService.ApplyAutoTaxesAsync(
            ticketInfo.Id, ticketInfo.TenantId, newSubtotal, ticketInfo.TotalPaid, ticketInfo.Currency, ct);

        if (taxResult.GrandTotal < 0m)
        {
            throw new DomainException(
                "TOTAL_NEGATIVE",
                "This change would make the ticket total negative. Reduce or remove the ticket discount first.");
        }

        // Example: with 50.00 paid and a new total of 42.00, this throws with RefundRequired =
        // 8.00; the money has to be refunded before the total can drop.
        if (taxResult.GrandTotal < ticketInfo.TotalPaid)
        {
            var refundRequired = ticketInfo.TotalPaid - taxResult.GrandTotal;
            throw new DomainException(
                "TOTAL_BELOW_PAID",
                $"This change would drop the ticket total to {taxResult.GrandTotal:0.00} {ticketInfo.Currency}, " +
                $"below the {ticketInfo.TotalPaid:0.00} already paid. Refund {refundRequired:0.00} first.")
            {
                Details = new
                {
                    NewTotal = taxResult.GrandTotal,
                    TotalPaid = ticketInfo.TotalPaid,
                    RefundRequired = refundRequired,
                    Currency = ticketInfo.Currency,
                },
            };
        }

        // A ticket settles only when something has been paid, or when zeroTotalSettles is set and
        // the total is zero or less. Without that flag, an Open ticket whose total is 0 with
        // nothing paid stays Open.
        var settles = ticketInfo.TotalPaid >= taxResult.GrandTotal
            && (ticketInfo.TotalPaid > 0m || (zeroTotalSettles && taxResult.GrandTotal <= 0m));
        var remainingBalance = Math.Max(0m, taxResult.GrandTotal - ticketInfo.TotalPaid);

        // A running timer keeps accruing charges, so the ticket must not flip to Paid while one is
        // still running, even if the current total is covered.
        var becomesPaid = ticketInfo.State == "Open" && settles
            && !await db.TicketTimers.AnyAsync(t => t.TicketId == ticketInfo.Id && t.State == "Running", ct);

        // A Paid ticket reopens only when more than a cent is owed, so a rounding residue of 0.01
        // or less leaves it Paid. Closed and Voided keep their state here.
        var newState = becomesPaid
            ? "Paid"
            : ticketInfo.State == "Paid" && remainingBalance > 0.01m
                ? "Open"
                : ticketInfo.State;
        DateTime? soldAt = becomesPaid ? DateTime.UtcNow : null;

        // Same predicate as LockTicketForTotalsAsync: the totals land only if State and TotalPaid
        // still match what this request loaded, so a payment or state change made elsewhere since
        // the lock is never overwritten.
        var affected = await db.Tickets
            .Where(t => t.Id == ticketInfo.Id
                && t.State == ticketInfo.State
                && t.TotalPaid == ticketInfo.TotalPaid)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(t => t.Subtotal, newSubtotal)
                .SetProperty(t => t.TotalTax, taxResult.TotalTax)
                .SetProperty(t => t.TotalDiscount, taxResult.TotalDiscount)
                .SetProperty(t => t.GrandTotal, taxResult.GrandTotal)
                .SetProperty(t => t.RemainingBalance, remainingBalance)
                .SetProperty(t => t.State, newState)
                .SetProperty(t => t.SoldAt, t => t.SoldAt ?? soldAt), ct);
        if (affected == 0)
        {
            throw new DomainException(
                "CONCURRENCY_CONFLICT",
                "This ticket changed on another terminal. Reload it and try again.");
        }

        // The follow is told only when a balance above a cent is left owing after the write has
        // succeeded, so a conflicting write never reports an outcome.
        if (follow is not null && remainingBalance > 0.01m)
        {
            follow.PendingOutcome = await follow.ForBalanceRaisedAsync(ticketInfo.Id, ct);
        }

        return newState;
    }

    /// <summary>
    /// Re-reads the ticket with its full aggregate shape and maps it
    /// through MapWithStatusesAsync.
    ///
    /// <paramref name="withAvailability"/> and <paramref name="alsoProductIds"/>
    /// are passed through unchanged: availability is computed only when
    /// withAvailability is set, for the ticket's own line products plus
    /// any extra product Ids supplied.
    /// </summary>
    public static async Task<TicketDto> ReloadAndMapAsync(
        ITenantDbContext db,
        Guid ticketId,
        CancellationToken ct,
        DateOnly? businessToday = null,
        bool withAvailability = true,
        IReadOnlyCollection<Guid>? alsoProductIds = null)
    {
        // FirstAsync throws when the ticket Id does not exist. Split queries keep the two
        // OrderLines includes from multiplying joined rows.
        var ticketInfo = await db.Tickets.AsNoTracking()
            .AsSplitQuery()
            .Include(t => t.OrderLines).ThenInclude(o => o.Modifiers)
            .Include(t => t.OrderLines).ThenInclude(o => o.RecipeCustomizations)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstAsync(t => t.Id == ticketId, ct);
        return await MapWithStatusesAsync(db, ticketInfo, ct, businessToday, withAvailability, alsoProductIds);
    }

    /// <summary>
    /// Maps an already-loaded ticket into the register's ticket DTO,
    /// statuses and timers included. Shared by ReloadAndMapAsync and
    /// callers that already hold the entity in memory.
    ///
    /// When <paramref name="withAvailability"/> is false the Availability
    /// list is left empty; otherwise it covers the ticket's untimed line
    /// products plus <paramref name="alsoProductIds"/>.
    /// </summary>
    public static async Task<TicketDto> MapWithStatusesAsync(
        ITenantDbContext db,
        Ticket ticket,
        CancellationToken ct,
        DateOnly? businessToday = null,
        bool withAvailability = true,
        IReadOnlyCollection<Guid>? alsoProductIds = null)
    {
        // Progress/approval groups applicable to the ticket's type; when
        // it has none, the register shows no status control at all.
        var anyGroups = await db.TicketStateGroupTicketTypes
            .AsNoTracking()
            .AnyAsync(l => l.TicketTypeId == ticket.TicketTypeId, ct);
        // Statuses are loaded only when the ticket type has at least one state group. Otherwise
        // the lookup below finds no entry and Statuses is an empty list.
        var statuses = anyGroups
            ? await TicketStatusChips.ForTicketsAsync(db, new List<Guid> { ticket.Id }, ct)
            : new Dictionary<Guid, List<TicketStatusChipDto>>();
        var timers = await db.TicketTimers.AsNoTracking()
            .Where(t => t.TicketId == ticket.Id)
            .OrderBy(t => t.StartedAt)
            .Select(t => new TicketTimerDto(
                t.Id, t.ProductId, t.ProductNameAr, t.ProductNameEn,
                t.EntityId,
                t.State, t.StartedAt, t.StoppedAt, t.RatePerHour, t.BlockMinutes,
                t.MinimumMinutes, t.GraceMinutes,
                t.BilledMinutes, t.ContinuesTimerId, t.PlannedMinutes,
                t.EntityId == null
                    ? null
                    : db.EntityInstances.Where(e => e.Id == t.EntityId).Select(e => e.Name)
                        .FirstOrDefault()))
            .ToListAsync(ct);
        var applicable = anyGroups
            ? await TicketApplicableGroups.LoadAsync(db, ticket.Id, ticket.TicketTypeId, ct)
            : new List<ApplicableGroup>();
        var hold = TicketCloseHold.From(ticket.State, applicable);
        var runningTimers = timers.Count(t => t.State == "Running");

        // Cash each tender method has collected as debt. Computed before
        // the mapper runs so the sale-vs-debt split can ride along in the
        // same result.
        var debtCollected = ticket.Payments.Count == 0
            ? new Dictionary<string, decimal>()
            : await Commands.TicketRefunds.DebtCollectedByMethodAsync(db, ticket.Id, ct);

        var dto = TicketMapper.ToDto(ticket) with
        {
            Statuses = statuses.GetValueOrDefault(ticket.Id) ?? new(),
            Timers = timers,
            ServerNow = DateTime.UtcNow,
        };

        dto = dto with { Availability = withAvailability
            ? await AvailabilityAsync(db, ticket, businessToday, alsoProductIds, ct)
            : new() };

        dto = dto with { Money = TicketMoneyChip.From(
            ticket.State, ticket.TotalPaid, ticket.RemainingBalance, runningTimers) };
        dto = dto with { MainStatusGroupId = hold.MainGroupId };
        dto = dto with { CloseOnStatus = hold.CloseOnStatus };
        dto = dto with { Receipt = await TicketReceiptChips.ForTicketAsync(db, ticket, ct) };

        var debtCollectedSum = debtCollected.Values.Sum();
        dto = dto with { DebtCollected = debtCollectedSum };
        // SalePaid is the net sum of payments, which may include negative refund rows, minus the
        // cash collected as debt.
        dto = dto with { SalePaid = ticket.Payments.Sum(p => p.Amount) - debtCollectedSum };
        // The tender-keyed map of what can still be refunded, netted per
        // method against the debt each method has collected.
        dto = dto with { RefundableTenders = ticket.Payments.Count == 0
            ? new()
            : ticket.RefundableTenders(debtCollected)
                .Where(t => t.Remaining > 0m)
                .Select(t => new RefundableTenderDto(
                    t.PaymentMethodId, TenderName(ticket, t.PaymentMethodId), t.PaymentType, t.Remaining))
                .ToList() };
        // The ticket type's required-entities mode; null when the ticket
        // requires no entities.
        dto = dto with { RequiredEntitiesMode = ticket.Details.RequiredEntityTypeIds.Count == 0
            ? null
            : (await db.TicketTypes.AsNoTracking()
                .Where(t => t.Id == ticket.TicketTypeId)
                .Select(t => t.RequiredEntitiesMode)
                .FirstOrDefaultAsync(ct)) ?? "Confirm" };
        return dto;
    }

    /// <summary>
    /// The name shown is the most recent positive payment's method name for that tender. When there
    /// is none, the method Id itself is shown.
    /// </summary>
    private static string? TenderName(Ticket ticket, string? paymentMethodId) =>
        ticket.Payments
            .Where(p => p.Amount > 0m && p.PaymentMethodId == paymentMethodId)
            .OrderBy(p => p.PaidAt)
            .Select(p => p.PaymentMethodName)
            .LastOrDefault() ?? paymentMethodId;

    private static async Task<List<TicketAvailabilityDto>> AvailabilityAsync(ITenantDbContext db, Ticket ticket, DateOnly? businessToday, IReadOnlyCollection<Guid>? alsoProductIds, CancellationToken ct)
    {
        // Timed lines are left out of the product list, so only lines billed by quantity are
        // checked for daily stock.
        var productIds = ticket.OrderLines
            .Where(l => !l.IsTimed)
            .Select(l => l.ProductId)
            .Concat(alsoProductIds ?? Array.Empty<Guid>())
            .Distinct()
            .ToList();
        if (productIds.Count == 0)
        {
            return new List<TicketAvailabilityDto>();
        }

        // A branch with no active availability row for these products
        // tracks none of them, so it reports no rows.
        var inScope = await db.ProductDailyAvailabilities.AsNoTracking()
            .AnyAsync(a => a.BranchId == ticket.BranchId && a.IsActive && productIds.Contains(a.ProductId), ct);
        if (!inScope)
        {
            return new List<TicketAvailabilityDto>();
        }

        // Without a business day, DateOnly.MinValue is passed. In that case only rows that are not
        // projected report their business date.
        var today = businessToday ?? DateOnly.MinValue;
        return (await Catalog.DailyAvailability.DailyAvailabilityQueries.RowsAsync(
                db, today, ticket.BranchId, productIds, ct))
            .Select(r => new TicketAvailabilityDto(
                r.ProductId,
                r.DayClosed ? 0m : r.Remaining,
                r.OverSell,
                r.DayClosed,
                businessToday is not null || !r.Projected
                    ? r.BusinessDate
                    : null))
            .ToList();
    }
}
