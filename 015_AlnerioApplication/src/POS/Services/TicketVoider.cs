using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// The shared ticket-void primitive, reused by the void and the
/// cancel-sale flows so both run the exact same void logic. Preserves the
/// pool release, the SHIFT_CLOSED_CONCURRENTLY re-attribution retry, and the
/// ExecuteUpdateAsync concurrency guard.
/// </summary>
public class TicketVoider
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly DailyAvailabilityLedger _availability;
    private readonly DeferredEvents _deferred;
    private readonly ILogger<TicketVoider> _logger;

    public TicketVoider(ITenantDbContext db, ICurrentTenantService tenant, DailyAvailabilityLedger availability, DeferredEvents deferred, ILogger<TicketVoider> logger)
    {
        _db = db;
        _tenant = tenant;
        _availability = availability;
        _deferred = deferred;
        _logger = logger;
    }

    internal Func<Task> AfterValidateForTests { get; set; }

    /// <summary>Pre-tx guards.</summary>
    public async Task<VoidValidation> ValidateAsync(Guid ticketId, string reason, CancellationToken ct)
    {
        var ticket = await _db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == ticketId, ct) ?? throw new NotFoundException("Ticket", ticketId);
        var previousState = ticket.State;
        if (previousState == "Voided")
        {
            throw new DomainException("TICKET_ALREADY_VOIDED", "Ticket is already voided.");
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainException("VOID_REASON_REQUIRED", "A reason is required to void a ticket.");
        }

        await TicketTimerGuards.EnsureNoneRunningAsync(_db, ticketId, ct);
        // Guard on NET debt ΣAmount (a refund is a NEGATIVE
        // Payment — SUM is the net), NOT on GROSS TotalPaid (so a manual
        // payment then an exact physical refund is still voidable).
        var netPaid = await _db.Payments.Where(p => p.TicketId == ticketId).SumAsync(p => p.Amount, ct);
        // The refund's OWN cash outflow, resolved ONCE. The
        // debt-aware path refuses (deficit) a refund whose returns burn more
        // than the settled debt, so this is 0 whenever the refund reached
        // here; a direct VoidTicket keeps the historical block.
        var refundCash = (await TicketRefunds.DebtCollectedByMethodAsync(_db, ticketId, ct)).Values.Sum();
        // A refund is stored as a negative payment, so the sum is the net still owed. Example: a
        // payment of 10 and a refund of -10 sum to 0 and the ticket stays voidable, while the
        // refund's own cash outflow is subtracted before the check.
        if (netPaid - refundCash > 0m)
        {
            throw new DomainException("TICKET_HAS_PAYMENTS", "Cannot void a ticket with outstanding payments. Refund first.");
        }

        // TEST-ONLY seam: runs AFTER all unlocked validation reads, so a
        // test mutating Payments / timers here settles the exact race the
        // re-check is written for.
        var hook = AfterValidateForTests;
        if (hook is not null)
        {
            // The hook is cleared before it runs, so it fires at most once and a retried void does
            // not rerun it.
            AfterValidateForTests = null;
            await hook();
        }

        return new VoidValidation(ticket, previousState, ticket.TotalPaid, ticket.GrandTotal, reason);
    }

    /// <summary>
    /// Opens its OWN unit-of-work (retried on deadlock); on a concurrent shift
    /// close it retries once, re-attributed to the shift now open. The pending
    /// daily-availability changes captured in the tx are published after commit.
    /// </summary>
    public async Task VoidAsync(VoidValidation v, Guid? drawerTerminalId, Func<CancellationToken, Task> insideAfterTicketUpdate, CancellationToken ct)
    {
        var ticketId = v.Snapshot.Id;
        var branchId = v.Snapshot.BranchId;
        var pending = new AvailabilityPending();
        // Inside a caller's transaction the void runs once with no retry loop, because retrying
        // would replay work inside a transaction this method does not own.
        if (_db.Database.CurrentTransaction is not null)
        {
            await VoidOnceAsync(v, drawerTerminalId, pending, insideAfterTicketUpdate, ct);
        }
        else
        {
            // Retry the read-modify-availability tx on a SQL 40001
            // deadlock (own short tx per attempt — voidOnce already no-ops
            // inside an ambient tx, so reuse is exact). Mirrors
            // DailyAvailabilityLedger.MoveManyAsync. No Polly dependency.
            await Alnerio.Application.Catalog.DailyAvailability.DailyAvailabilityRetry.RunAsync(_db, _logger, async () =>
            {
                // Each retry attempt starts with a fresh pending set, so availability changes
                // captured by a rolled-back attempt are never published.
                pending = new AvailabilityPending();
                // Only lines with a daily draw touch the availability pool, so only those products
                // are brought current before the transaction.
                var ids = await _db.OrderLines.AsNoTracking().Where(o => o.TicketId == ticketId && o.DailyDrawn != null).Select(o => o.ProductId).Distinct().ToListAsync(ct);
                if (ids.Count > 0)
                {
                    await _availability.EnsureCurrentAsync(branchId, ids, ct);
                }

                // On the transient "shift closed concurrently"
                // race, DROP the reading shift and RE-ATTRIBUTE to the shift
                // now open rather than retrying against the closed shift.
                try
                {
                    await VoidOnceAsync(v, drawerTerminalId, pending, insideAfterTicketUpdate, ct);
                }
                catch (DomainException ex) when (ex.Code == "SHIFT_CLOSED_CONCURRENTLY")
                {
                    // After the shift-closed race the tracked state is cleared, and the retry
                    // passes no terminal, so the drawer is resolved again to the shift that is
                    // open now.
                    _db.ChangeTracker.Clear();
                    pending = new AvailabilityPending();
                    await VoidOnceAsync(v, null, pending, insideAfterTicketUpdate, ct);
                }
            });
        }

        // Pending availability changes are published only after the work above has finished
        // without throwing, so a failed void publishes nothing.
        await _availability.PublishAsync(pending, ct);
    }

    private async Task VoidOnceAsync(VoidValidation v, Guid? drawerTerminalId, AvailabilityPending pending, Func<CancellationToken, Task> insideAfterTicketUpdate, CancellationToken ct)
    {
        var ticketId = v.Snapshot.Id;
        var branchId = v.Snapshot.BranchId;

        // Void resolves the money drawer like TenderPayment/
        // VoidSale — the terminal's own drawer shift, a named drawer only when
        // open. Resolved BEFORE the transaction (a read; a throw opens
        // no transaction). The pin inside the transaction refuses a shift that
        // closed meanwhile, so a void is never minted INTO a just-closed shift.
        var drawer = await Alnerio.Application.Shifts.ShiftDrawers.ResolveForMoneyAsync(_db, _tenant, branchId, drawerTerminalId, ct);

        // A transaction is started and committed here only when none is already active; an ambient
        // transaction is left for its owner to commit.
        var startedTransaction = _db.Database.CurrentTransaction is null;
        var transaction = startedTransaction ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            // A tender visible to the cash till must pin a still-OPEN
            // shift.
            await Alnerio.Application.Shifts.ShiftPayments.PinOpenShiftAsync(_db, drawer.ShiftId, ct);
            // Void all lines first (OrderLine.Void is idempotent for already voided)
            var lines = await _db.OrderLines.Where(o => o.TicketId == ticketId && o.State != "Voided").ToListAsync(ct);
            // RUNNING-DOMINATES — a gifted/cancelled-correction line
            // is NO LONGER neutralized out of the return map, so the still-held
            // drain keys what a return REALLY returned.
            var returned = await ProcessedReturnsByLineAsync(ticketId, ct);
            // Stock is moved for every unvoided line, including gifted and cancelled ones, using
            // what each line still holds after its processed returns.
            await _availability.MoveManyAsync(branchId, lines.Select(l => (l, StillHeldAfterVoid(l, returned.GetValueOrDefault(l.Id)))).ToList(), pending, ct);
            // Gifted and cancelled lines keep their state; only the others are marked voided.
            foreach (var line in lines.Where(l => l.State != "Gifted" && l.State != "Cancelled"))
            {
                line.Void();
            }

            // Line changes are saved before the ticket update, so both are part of the same
            // transaction.
            await _db.SaveChangesAsync(ct);

            // The void's TotalReturned = VoidedTotal + capped
            // ReturnedTotal (same formula as the aggregate). The UPDATE has a
            // CAS precondition (PreviousState + TotalPaid) so a concurrent
            // payment/state advance that landed between the before-tx
            // validation and this UPDATE can't be silently overwritten.
            var affected = await _db.Tickets
                .Where(t => t.Id == ticketId && t.State == v.PreviousState && t.TotalPaid == v.TotalPaid)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(t => t.State, "Voided")
                    .SetProperty(t => t.VoidedAt, DateTime.UtcNow)
                    // Stamp the resolved drawer open shift as the
                    // VOID-SHIFT signal.
                    .SetProperty(t => t.VoidShiftId, drawer.ShiftId)
                    .SetProperty(t => t.Subtotal, 0m)
                    .SetProperty(t => t.TotalTax, 0m)
                    .SetProperty(t => t.TotalDiscount, 0m)
                    .SetProperty(t => t.GrandTotal, 0m)
                    .SetProperty(t => t.VoidedTotal, v.VoidedTotal)
                    .SetProperty(t => t.RemainingBalance, 0m), ct);
            // Zero rows means the compare-and-set lost; tracked line voids from this attempt are
            // dropped so a later SaveChanges cannot persist them.
            if (affected == 0)
            {
                // Concurrency conflict: discard EVERY tracked change from this
                // attempt so nothing advances, and surface a typed 409.
                _db.ChangeTracker.Clear();
                throw new ConflictException("CONCURRENCY_CONFLICT", "The ticket changed while it was being voided. Nothing was voided; refresh and try again.");
            }

            // In the same tx, flip the ticket's KDS placement to
            // Voided so no station keeps a cancelled order. Already-voided
            // placements are left untouched.
            await _db.KdsTickets
                .Where(kt => kt.TicketId == ticketId && kt.State != Alnerio.Domain.KDS.Enums.KdsTicketState.Voided)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(kt => kt.State, Alnerio.Domain.KDS.Enums.KdsTicketState.Voided)
                    .SetProperty(kt => kt.VoidedAt, DateTime.UtcNow)
                    .SetProperty(kt => kt.ModifiedAt, DateTime.UtcNow), ct);

            if (insideAfterTicketUpdate is not null)
            {
                // The caller's callback runs after the ticket update and before commit, so its
                // writes share the void's transaction.
                await insideAfterTicketUpdate(ct);
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(ct);
            }
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// A voided line's still-held pool drain = the part of its
    /// daily draw not covered by the quantity left after processed returns.
    /// </summary>
    internal static decimal StillHeldAfterVoid(OrderLine line, decimal returned)
    {
        var daily = line.DailyDrawn ?? 0m;
        var live = Math.Max(0m, line.Quantity - returned);
        // The drain is the daily draw minus what is still live after returns, floored at zero.
        // Example: DailyDrawn 5, Quantity 4, returned 3 gives live 1, so 4 stays held; with no
        // daily draw the result is always 0.
        return Math.Max(0m, daily - Math.Min(daily, live));
    }

    /// <summary>Lifecycle outbox (fail-safe — a failed publish is logged and skipped).</summary>
    public async Task PublishAsync(VoidValidation v, CancellationToken ct)
    {
        var ticket = v.Snapshot;
        var preTx = await _db.TicketEntityLinks.AnyAsync(l => l.TicketId == ticket.Id, ct);
        // Both events share one scope built from the ticket snapshot and the current user and
        // terminal.
        var scope = new DeferredScope(ticket.TenantId, ticket.BranchId, _tenant.UserId, _tenant.TerminalId);
        try
        {
            // Each publish sits in its own try block, so a failure in the first one is logged and
            // does not stop the second.
            await _deferred.PublishOrDeferAsync(new TicketStateChangedPayloadV1(scope, ticket.Id, v.PreviousState, "Voided", 0m, 0m, ticket.Currency, preTx, ticket.DepartmentId, ticket.TicketTypeId, CloseWasHeld: false), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rule engine event failed for TicketStateChanged (Void) {TicketId}, proceeding", ticket.Id);
        }

        try
        {
            // The voided event carries the GrandTotal from the snapshot taken before the void
            // zeroed the totals.
            await _deferred.PublishOrDeferAsync(new TicketVoidedPayloadV1(scope, ticket.Id, v.PreviousState, ticket.GrandTotal, v.Reason, ticket.Currency, ticket.DepartmentId, ticket.TicketTypeId), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rule engine event failed for TicketVoided {TicketId}, proceeding", ticket.Id);
        }
    }

    private async Task<Dictionary<Guid, decimal>> ProcessedReturnsByLineAsync(Guid ticketId, CancellationToken ct)
    {
        var returns = await _db.CustomerReturns.AsNoTracking()
            .Where(r => r.TicketId == ticketId && r.Status == "Processed")
            .Select(r => new { r.OrderLineId, r.QuantityReturned })
            .ToListAsync(ct);
        // Several processed returns for one line are added together. Example: two returns of 1 and
        // 2 give 3 for that line.
        return returns.GroupBy(r => r.OrderLineId).ToDictionary(g => g.Key, g => g.Sum(r => r.QuantityReturned));
    }
}
