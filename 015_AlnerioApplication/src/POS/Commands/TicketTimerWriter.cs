using Alnerio.Application.Automation;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Everything a timer needs, written once. The ticket row stays un-cached because
/// <c>ExecuteUpdate</c> does not refresh what EF is tracking, and a stop describes itself and
/// leaves the deduct to the subscriber so a failed deduct cannot erase its own effect on the
/// ticket's other lines.
/// </summary>
public sealed class TicketTimerWriter
{
    readonly ITenantDbContext kma;
    readonly ICurrentTenantService kmb;
    readonly AutoTaxService kmc;
    readonly IBusinessCalendarProvider kmd;
    readonly IPublisher kme;
    readonly TicketStatusFollow kmf;
    readonly ILogger<TicketTimerWriter> kmg;

    public TicketTimerWriter(ITenantDbContext db, ICurrentTenantService tenant, AutoTaxService autoTaxService, IBusinessCalendarProvider calendars, IPublisher publisher, TicketStatusFollow follow, ILogger<TicketTimerWriter> logger)
    {
        kma = db;
        kmb = tenant;
        kmc = autoTaxService;
        kmd = calendars;
        kme = publisher;
        kmf = follow;
        kmg = logger;
    }

    /// <summary>
    /// The ticket is read without tracking, so the totals update works on this copy rather than on
    /// a cached one.
    /// </summary>
    public async Task<Ticket> LoadTicketAsync(Guid ticketId, CancellationToken ct) => await kma.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == ticketId, ct) ?? throw new NotFoundException(nameof(Ticket), ticketId);

    /// <summary>
    /// Matching on the ticket as well as the id means a session id from another ticket is reported
    /// as not found.
    /// </summary>
    public async Task<TicketTimer> LoadTimerAsync(Guid ticketId, Guid timerId, CancellationToken ct) => await kma.TicketTimers.AsNoTracking().FirstOrDefaultAsync(t => t.Id == timerId && t.TicketId == ticketId, ct) ?? throw new DomainException("TIMER_NOT_FOUND", "This session is not on the ticket.");

    public async Task<Product> LoadTimedProductAsync(Guid productId, CancellationToken ct)
    {
        Product? product = await kma.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (product is null)
        {
            throw new NotFoundException(nameof(Product), productId);
        }

        // A product must be both sold by time and switched on; the timed check comes first, so a
        // product that is neither reports TIMED_PRODUCT_REQUIRED.
        if (!product.IsTimed)
        {
            throw new DomainException("TIMED_PRODUCT_REQUIRED", "This product is not sold by time.");
        }

        if (!product.IsActive)
        {
            throw new DomainException("TIMED_PRODUCT_INACTIVE", "This product is switched off.");
        }

        return product;
    }

    /// <summary>
    /// Fails before anything is saved, naming the ticket that holds the device. The database
    /// still holds the final answer: two orders can both pass this read, and the partial unique
    /// index is the one that rules.
    /// </summary>
    public async Task EnsureStationFreeAsync(Guid entityId, CancellationToken ct)
    {
        // Only sessions still marked Running hold a station; a stopped session on the same device
        // is ignored.
        var held = await kma.TicketTimers.AsNoTracking()
            .Where(t => t.EntityId == entityId && t.State == "Running")
            .Join(kma.Tickets, t => t.TicketId, k => k.Id, (t, k) => new { k.Id, k.DisplayNumber })
            .FirstOrDefaultAsync(ct);
        if (held is not null)
        {
            throw StationBusy(held.Id, held.DisplayNumber);
        }
    }

    /// <summary>
    /// Carries the ticket that holds the device, its id and its number, so the caller can point
    /// at it rather than only say "try again".
    /// </summary>
    public static DomainException StationBusy(Guid? ticketId, string displayNumber) => new("TIMER_ENTITY_BUSY", "A session is already running on this station.")
    {
        Details = new { ticketId, displayNumber },
    };

    /// <summary>
    /// Priced through the ticket's department, so the row records the rate and the price list it
    /// was charged from.
    /// </summary>
    public async Task<TicketTimer> NewTimerAsync(Ticket ticket, Product product, Guid? entityId, DateTime now, string key, CancellationToken ct, Guid? continuesTimerId = null, int carried = 0)
    {
        // No variant and no modifiers are passed, so the price is the department's base
        // rate for the product.
        SalePrice price = await DepartmentPricing.ResolveAsync(kma, ticket, product, variant: null, modifierIds: [], ct);

        // A new session in a chain receives the id it continues and the minutes already carried.
        // Both default to null and 0 for a fresh start.
        return TicketTimer.Start(ticket.TenantId, ticket.Id, product.Id, product.NameAr, product.NameEn, price.UnitPrice, product.TimedBlockMinutes, product.TimedMinimumMinutes, product.TimedGraceMinutes, entityId, kmb.UserId, kmb.TerminalId, now, key, continuesTimerId, carried, price.PriceListId);
    }

    /// <summary>
    /// A row that continues another is fed the balance that timer carried out, because its own
    /// stopwatch has barely started and only the balance knows how much of its schedule is
    /// already spent. Walking the chain costs one key lookup per session and is bounded, so a
    /// malformed chain cannot stall the stop it is feeding.
    /// </summary>
    public async Task<TimedBill> BillAsync(TicketTimer timer, DateTime now, CancellationToken ct)
    {
        if (timer.ContinuesTimerId is null)
        {
            // A session that starts its own chain is billed from its own start alone, with no
            // lookups.
            return timer.BillAt(now);
        }

        DateTime firstStarted = timer.StartedAt;
        int carried = 0;
        int skewed = 0;
        Guid? previousId = timer.ContinuesTimerId;

        // Walks back through the sessions this one continues, at most 1000 steps, even if the
        // chain loops back on itself. Each earlier row adds the minutes it was billed and the
        // minutes it spent paused, and the earliest start it reaches becomes the chain's start.
        for (int depth = 0; previousId is not null && depth < 1000; depth++)
        {
            Guid previousKey = previousId.Value;
            var previous = await kma.TicketTimers.AsNoTracking()
                .Where(t => t.Id == previousKey)
                .Select(t => new { t.StartedAt, t.BilledMinutes, t.PausedMinutes, t.ContinuesTimerId })
                .FirstOrDefaultAsync(ct);
            if (previous is null)
            {
                // A missing earlier row ends the walk. The minutes gathered so far are still
                // billed, and the chain counts as starting at the last row that was found.
                break;
            }

            firstStarted = previous.StartedAt;
            // A row that was never stopped adds nothing here, so an unbilled link does not block
            // the total. For example, links billed at 60 and 30 minutes carry 90.
            carried += previous.BilledMinutes ?? 0;
            skewed += previous.PausedMinutes;
            previousId = previous.ContinuesTimerId;
        }

        return timer.BillAt(now, sessionStartedAt: firstStarted, carried, pausedBeforeMinutes: skewed);
    }

    /// <summary>
    /// What stops two users charging the same session: the second sees a changed row rather than
    /// a pre-tap read.
    /// </summary>
    public async Task<bool> ClaimStopAsync(TicketTimer timer, TimedBill bill, DateTime now, CancellationToken ct) => await kma.TicketTimers
        .Where(t => t.Id == timer.Id && t.State == "Running")
        .ExecuteUpdateAsync(s => s.SetProperty(t => t.State, "Stopped").SetProperty(t => t.StoppedAt, now).SetProperty(t => t.StoppedByUserId, kmb.UserId).SetProperty(t => t.BilledMinutes, bill.BilledMinutes), ct) == 1;

    /// <summary>
    /// One line per segment of the bill, each with its own quantity and price, all pointing at
    /// the same timer and the same clock times.
    /// </summary>
    public async Task AddSegmentLinesAsync(Ticket ticket, TicketTimer timer, TimedBill bill, DateTime now, CancellationToken ct)
    {
        BusinessCalendar calendar = await kmd.GetAsync(ct);
        // One interval string, built in the business calendar's zone, is shared by every segment
        // line.
        string interval = TimedInterval.Format(timer.StartedAt, now, calendar.Zone);

        // A bill may lack either segment, so OfType drops the null ones. A bill with neither adds
        // no lines, and a bill with both adds two.
        foreach (TimedSegmentLine segment in new[] { bill.FirstPeriod, bill.Extra }.OfType<TimedSegmentLine>())
        {
            // Each line takes its rate and price list from the timer, so the lines repeat what the
            // session was priced at when it started.
            OrderLine line = new(ticket.TenantId, ticket.Id, timer.ProductId, timer.ProductNameAr, timer.ProductNameEn, segment.UnitPrice, ticket.Currency, (decimal)segment.Quantity, decimal.Zero, "EA", timer.PriceListId);
            line.BindTimer(timer.Id, segment.Minutes, interval, now);
            kma.OrderLines.Add(line);
        }
    }

    /// <summary>
    /// The subtotal is taken once the lines have reached the database.
    /// </summary>
    public async Task RecalculateAsync(Ticket ticket, CancellationToken ct)
    {
        // Saves first so the segment lines just added are counted by the database subtotal query.
        await kma.SaveChangesAsync(ct);
        decimal subtotalAfter = await TicketOperations.RecalculateActiveSubtotalAsync(kma, ticket.Id, ct);
        await TicketOperations.PersistRecalculatedTotalsAsync(kma, kmc, ticket, subtotalAfter, ct, zeroTotalSettles: false, follow: kmf);
    }

    public Task AfterCommitAsync(CancellationToken ct) => kmf.AfterCommitPendingAsync(ct);

    /// <summary>
    /// Logs a session whose stop came before its start because the server clock moved back; its
    /// bill was held to its minimum.
    /// </summary>
    public void WarnSkew(TicketTimer timer, TimedBill bill)
    {
        // Nothing is logged unless the bill flagged the clock moving back.
        if (bill.ClockSkew)
        {
            kmg.LogWarning("Session {TimerId} on ticket {TicketId} stopped before it started (server clock moved back); billed its minimum", timer.Id, timer.TicketId);
        }
    }

    /// <summary>
    /// A failure here cannot take the operation back: the row it describes is committed, so the
    /// most it can do is log the gap.
    /// </summary>
    public async Task PublishAsync(Ticket ticket, Guid timerId, string action, Guid productId, Guid? entityId, int? billedMinutes, CancellationToken ct)
    {
        try
        {
            await kme.Publish(new TicketTimerChangedEvent(ticket.Id, ticket.TenantId, ticket.BranchId, kmb.UserId, ticket.TicketTypeId, ticket.DepartmentId, kmb.TerminalId, timerId, action, productId, entityId, billedMinutes), ct);
        }
        catch (Exception e)
        {
            kmg.LogError(e, "TicketTimerChanged ({Action}) failed for session {TimerId}", action, timerId);
        }
    }
}
