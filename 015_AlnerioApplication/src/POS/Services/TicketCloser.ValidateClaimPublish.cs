using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// The single place a ticket becomes <c>Closed</c>. Two callers — the
/// immediate full-payment close and the gateway-confirmation tail — so the §5.3 race-loss
/// invariant lives here, once.
///
/// <para>Shape — detector by <c>ValidateAsync</c>, claim by the conditional UPDATE, every side
/// effect strictly after the claim (destinations §3.2). The §3.2 "charge and close" lock is a
/// row-ordered, non-blocking pair: this claim's <c>UPDATE tickets WHERE State IN ('Paid','Open')</c>,
/// and the charge ingest's <c>token → ticket</c> read→write hop (<c>ApplyChargeAsync</c>). A
/// concurrent same-ticket close/ingest that crosses two rows is BROKEN by the victim's statement
/// failing (40P01) and being re-run from a fresh detector read — it is never blocked. Payment-intent
/// creation takes no ticket-row lock and is unaffected.</para>
/// </summary>
public class TicketCloser
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly DeferredEvents _deferred;
    private readonly DeferredEventDispatcher _dispatcher;
    private readonly ILogger<TicketCloser> _logger;
    /// <summary>
    /// Keyed by ticket id; holds the deferred event row enqueued by a winning claim until
    /// PublishAsync dispatches it. Entries are never removed, so the instance is meant for one
    /// close flow.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _closeEvents;

    public TicketCloser(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        DeferredEvents deferred,
        DeferredEventDispatcher dispatcher,
        ILogger<TicketCloser> logger)
    {
        _db = db;
        _tenant = tenant;
        _deferred = deferred;
        _dispatcher = dispatcher;
        _logger = logger;
        _closeEvents = new Dictionary<Guid, Guid>();
    }

    internal Func<Task> AfterValidateForTests { get; set; }

    internal Action BeforePublishForTests { get; set; }

    /// <summary>
    /// The close detector: a plain read whose result drives the claim's compare-and-swap
    /// expectation — never a blind admin write. Callers have already contributed the load events
    /// covering <c>ticketId</c> (§5.0 item 1), which is what makes <c>TotalPaid</c> trustworthy
    /// here; the conditional claim remains the authoritative backstop. Already <c>Closed</c> is a
    /// valid outcome (§5.0 item 3), not an error.
    /// </summary>
    public async Task<CloseValidation> ValidateAsync(Guid ticketId, CancellationToken ct)
    {
        var ticket = await _db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == ticketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), ticketId);

        // An already closed ticket returns early with the flag set, before timer, order, balance
        // and serial checks run, so a repeated close is not an error.
        if (ticket.State == "Closed")
            return new CloseValidation(ticket, ticket.State, ticket.TotalPaid, ticket.GrandTotal, true);

        if (ticket.State != "Paid" && ticket.State != "Open")
            throw new DomainException("INVALID_TICKET_STATE", "Only paid or open tickets can be closed.");

        // Running timers block the close before any order or balance checks.
        await TicketTimerGuards.EnsureNoneRunningAsync(_db, ticketId, ct);

        var hasActiveOrders = await _db.OrderLines
            .AnyAsync(o => o.TicketId == ticketId && o.State != "Voided" && o.State != "Cancelled", ct);
        // A ticket whose lines are all Voided or Cancelled, or that has no lines, cannot be
        // closed.
        if (!hasActiveOrders)
            throw new DomainException("NO_ACTIVE_ORDERS", "Cannot close a ticket with no active orders.");

        const decimal tolerance = 0.01m;
        // A remainder up to one cent is treated as paid: 0.01 passes, 0.02 fails with
        // UNPAID_BALANCE.
        if (ticket.RemainingBalance > tolerance)
            throw new DomainException(
                "UNPAID_BALANCE",
                $"Ticket has unpaid balance of {ticket.RemainingBalance}.")
            {
                Details = new { remaining = ticket.RemainingBalance }
            };

        // §5.3(b): every serial line resolved from its ticket.serials frame (or WARNING-fallback)
        // must still be Available in the ticket's selling store. Fail the whole close — §11.3's
        // "transfer the serial, or ring a different unit" — never leave the line/serial un-deducted.
        await EnsureSerialsInSellingStoreAsync(ticket, ct);

        // TEST SEAM (cross-endpoint orchestration proof; null in production). A parallel
        // UpdateStockAsync transfer commits exactly a serial out of the selling store at the instant
        // the source-store settlement (InventoryDeductionService.FulfillAsync) has begun — the
        // interleaving window this check can never otherwise observe.
        var seam = AfterValidateForTests;
        // The seam is cleared before it runs so it fires at most once per instance, even if
        // validation is repeated.
        if (seam is not null)
        {
            AfterValidateForTests = null;
            await seam();
        }

        // The snapshot's TotalPaid and GrandTotal become the claim's expected values.
        return new CloseValidation(ticket, ticket.State, ticket.TotalPaid, ticket.GrandTotal, false);
    }

    /// <summary>
    /// Transaction precondition (hard): <c>claimContext</c> is a caller-owned atomic unit —
    /// <c>IgnAsyncExecutionStrategy</c>' sibling/adjacent-transaction constraints
    /// (<c>WS_SQL_CONNECTION_POOLS.md</c> §3a) make nesting impossible. Both surviving callers
    /// enrich inside their own transactions: the full-payment close via
    /// <c>TakeFullPaymentCommand</c>' enrichment persist, the gateway tail via
    /// <c>Payment.ResolveAsync</c>' tenant <b>and</b> misroute transactions.
    /// <c>ProcessingClaim</c> has no writer on this foundation — the expectation
    /// set is <c>Paid</c>/<c>Open</c> only.
    /// <para>The caller must have already run every precondition read on
    /// <see cref="ValidateAsync"/> — this is the "detect, read, write" unit of §5.3.</para>
    /// </summary>
    public async Task<CloseClaimOutcome> ClaimAsync(CloseValidation v, CancellationToken ct)
    {
        // The claim's UPDATE and the event write must commit or roll back with the caller's
        // enrichment, so running outside a transaction is refused rather than auto-committed.
        if (_db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "The close claim runs inside the caller's transaction (W6 §5.2).");

        var ticketId = v.Snapshot.Id;

        // ---- single CAS statistics ----------------------------------------------------------------
        // One read for the ticket_type → status_group bridge, BEFORE the write. It is deliberately
        // PREFLIGHT (a security exception, documented here as required): a no-CAS
        // on_status automation must ride the close's CAS win, so its gateway — the §11 Stats state
        // fence — needs the live state BEFORE the close UPDATE lands. It runs on the caller's
        // transaction and makes authorization no weaker: the close CAS, the gateway tail and the
        // fresh-transaction dispatch re-check still adjudicate everything, and a stats fence
        // verdict cancels only the automation, never the close.
        var sellingStatus = await TicketCloseHold.ForTicketAsync(
            _db, ticketId, v.Snapshot.TicketTypeId, v.State, ct);
        var sellingStatusOn = sellingStatus is not null;
        var closedAt = DateTime.UtcNow;

        // ---- the claim: a conditional single-statement UPDATE -------------------------------------
        var claimed = await _db.Tickets
            .Where(t => t.Id == ticketId
                        && (t.State == "Paid" || t.State == "Open")
                        && t.TotalPaid == v.TotalPaid
                        && t.GrandTotal == v.GrandTotal)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.State, "Closed")
                .SetProperty(t => t.ClosedAt, closedAt)
                .SetProperty(t => t.SoldAt, t => t.SoldAt ?? closedAt), ct);

        // Exactly one row can match because the filter includes the primary key; zero means the
        // claim was lost and nothing was written.
        if (claimed == 1)
        {
            // The close event is enqueued only on a real transition (§3.4).
            var saleEvent = await _db.TicketEntityLinks
                .AnyAsync(l => l.TicketId == v.Snapshot.Id, ct);
            // The enqueued row id is remembered per ticket so PublishAsync can dispatch it after
            // commit. A lost claim adds no entry, so its publish dispatches nothing.
            _closeEvents[v.Snapshot.Id] = await _deferred.WriteAsync(
                new TicketStateChangedPayloadV1(
                    new DeferredScope(
                        v.Snapshot.TenantId,
                        v.Snapshot.BranchId,
                        _tenant.UserId,
                        _tenant.TerminalId),
                    v.Snapshot.Id,
                    v.State,
                    "Closed",
                    v.Snapshot.GrandTotal,
                    v.Snapshot.TotalPaid,
                    v.Snapshot.Currency,
                    saleEvent,
                    v.Snapshot.DepartmentId,
                    v.Snapshot.TicketTypeId,
                    sellingStatusOn),
                ct);
            return new CloseClaimOutcome(CloseClaim.Claimed, sellingStatusOn);
        }

        // Lost the race (§5.3(a)): a concurrent close already claimed the row, or the payments
        // total moved under the expectation. Classify the loss — every outcome is side-effect-free,
        // and the endpoint re-reads and answers 200/409/422 against the row it now sees.
        var current = await _db.Tickets
            .AsNoTracking()
            .Where(t => t.Id == v.Snapshot.Id)
            .Select(t => t.State)
            .FirstOrDefaultAsync(ct);

        // Any state other than Closed or Voided, including a missing row (null), is reported as a
        // plain conflict.
        var result = current switch
        {
            "Closed" => CloseClaim.AlreadyClosed,
            "Voided" => CloseClaim.Voided,
            _ => CloseClaim.Conflict
        };

        _logger.LogInformation(
            "Close claim of ticket {TicketId} lost ({Result}; state now {State})",
            ticketId, result, current);

        return new CloseClaimOutcome(result, sellingStatusOn);
    }

    /// <summary>
    /// The §5.3 stale-read outcome the endpoint returns when <see cref="ClaimAsync"/> loses and
    /// grow-only reconciliation finds new payments — <c>CONCURRENCY_CONFLICT / 409</c>, "nothing
    /// was closed; refresh and try again". The caller's own transaction rolls the enrichment back
    /// when the exception unwinds, exactly as before — returning the exception instead of throwing
    /// it cannot change that, because neither caller let it escape the transaction (the endpoint
    /// returns it as the API response; the gateway tail logs it and ACKs).
    /// </summary>
    public static ConflictException Conflict() => new(
        "CONCURRENCY_CONFLICT",
        "The ticket's payments changed while it was being closed. Nothing was closed; refresh and try again.");

    /// <summary>
    /// After-commit dispatch of the close event the claim enqueued (if any).
    /// </summary>
    /// <param name="closeWasHeld">
    /// Whether THIS close attempt released an automation hold.
    /// </param>
    public async Task PublishAsync(CloseValidation v, bool closeWasHeld, CancellationToken ct)
    {
        BeforePublishForTests?.Invoke();

        // Event durability is off the race-loss fence (§5.2.1) and OUTSIDE the tail guard (§11 P1):
        // the dispatch writer's own post-save check decides whether this tenant's row really remains.
        if (!_deferred.MustDefer && _closeEvents.TryGetValue(v.Snapshot.Id, out var rowId))
        {
            await _dispatcher.DispatchAsync(
                [(v.Snapshot.TenantId, rowId)], ct);
            _deferred.Dispatched(rowId);
        }
    }

    // ------------------------------------------------------------------------------------- §5.3(b)

    /// <summary>
    /// §5.3(b) — every serial line resolved from its own <c>ticket.serials</c> frame (or the
    /// WARNING-level name fallback) must still be <c>Available</c> in the ticket's selling store.
    /// The full-payment close's shared <c>TakeFullPaymentHandler</c> enrichment copy runs inside the
    /// close's transaction, so its INSERT↔UPDATE on the same SERIAL tuple is a same-transaction
    /// self-wait fixed by the same enrichment-stage gap; the gateway tail
    /// copy is out of tx1's scope and its own FIFO queue lands after tx2 commits, so no
    /// concurrent serial writer remains to race.
    /// <para>Full-draw only, like deduction itself (§4.3): a serial absent from the frames is the
    /// deduction layer's named <c>INVENTORY_WARNING_UNRESOLVED</c> skip, never a close blocker.
    /// The Inventory feature gate mirrors <see cref="InventoryDeductionService"/> BEFORE the
    /// frames load (cheap + cached): gate-off tickets never deduct or settle, so a withdrawn
    /// serial must not strand their close.</para>
    /// </summary>
    private async Task EnsureSerialsInSellingStoreAsync(Ticket ticket, CancellationToken ct)
    {
        // A missing flag row reads as false, so tenants without an Inventory flag skip the serial
        // check entirely.
        var gateOn = await _db.FeatureFlags.AsNoTracking()
            .Where(f => f.TenantId == ticket.TenantId && f.FeatureName == "Inventory")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);
        if (!gateOn)
            return;

        var draws = await TicketSerialDemand.LoadAsync(_db, ticket.TenantId, ticket.Id, ct);
        // Tickets with no serial draws have nothing to verify.
        if (draws.Count == 0)
            return;

        // A serial line mid-deduction is the deduction layer's own serial (it can never reach
        // true Closed — FulfillInventoryCommand resumes it BEFORE the transition); and while a
        // deduction run is live the close is in its own detour, not in a selling-store limbo.
        if (await InventoryDeductionService.HasLiveDeductionAsync(
                _db, ticket.TenantId, ticket.Id, ct))
            return;

        // The ticket-time selling store by the SAME resolution fulfillment uses
        // (StoreDirectory.SellingStoreIdAsync); a null store stays null.
        var sellingStoreId = await StoreDirectory.SellingStoreIdAsync(
            _db, ticket.TenantId, ticket.BranchId, ct);

        // Distinct names keep the IN list short when several lines draw the same serial number.
        var names = draws.Select(d => d.SerialNumber).Distinct().ToList();
        var available = await _db.SerialNumbers
            .AsNoTracking()
            .Where(s => s.TenantId == ticket.TenantId
                        && s.StoreId == sellingStoreId
                        && names.Contains(s.SerialNumber)
                        && s.Status == "Available")
            .Select(s => new { s.SerialNumber, s.InventoryItemId })
            .ToListAsync(ct);

        // A draw counts as present only when both its serial number and its inventory item match
        // an Available row; the first unmatched draw fails the close, so with draws A and B and
        // only A available, B is reported.
        var misplaced = draws.FirstOrDefault(d => !available.Any(
            a => a.SerialNumber == d.SerialNumber && a.InventoryItemId == d.InventoryItemId));
        if (misplaced is null)
            return;

        // The store name is only looked up to build the error; a null selling store gives a null
        // name in the message.
        var sellingStoreName = sellingStoreId is null
            ? null
            : await _db.Stores.AsNoTracking()
                .Where(s => s.Id == sellingStoreId)
                .Select(s => s.Name)
                .FirstOrDefaultAsync(ct);

        throw new DomainException(
            "SERIAL_NOT_IN_SELLING_STORE",
            $"Serial {misplaced.SerialNumber} is not in the selling store {sellingStoreName}. " +
            "Transfer it there, or ring another unit.")
        {
            Details = new { serial = misplaced.SerialNumber, sellingStore = sellingStoreName }
        };
    }
}
