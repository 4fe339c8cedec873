/*
 * Validates a request to set a ticket's status in one status group and carries it out as a plain
 * write, a close or a void. SetAsync runs its checks in a fixed order: ticket facts, the voided
 * ticket, group applicability, an active target, repeat detection, the closed lock, the expected
 * state, transitions, permission and the money gate. Only after all of them does it pick a path.
 * The close and void paths resolve TicketCloser, TicketVoider and TicketStatusFollow per call and
 * write the requested status inside the same transaction as the effect. Signals are never sent
 * here; the caller passes the returned result to PublishAsync after its commit. Every path shares
 * one tracked context, so rows from a failed save are detached before the error leaves.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Automation.StatusGroups;

// Writes a ticket's status in one status group and runs the status's money
// effect: a plain write, a close, or a void.
public class TicketStatusWriter
{
    /// <summary>
    /// The one context every path reads and writes through. The status value rows are read tracked
    /// so they can be moved in place, and rows are detached from it after a failed save.
    /// </summary>
    private readonly ITenantDbContext _db;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Decides whether a DbUpdateException is a duplicate status value. That error only counts when
    /// this call inserted the first value row for the ticket and group.
    /// </summary>
    private readonly ITicketStatusCollisionDetector _collision;
    /// <summary>
    /// Used only to resolve the closer, voider, follow and events services when a path needs them,
    /// not at construction.
    /// </summary>
    private readonly IServiceProvider _services;

    // Savepoint used when the caller already holds an open transaction.
    private const string CloseSavepoint = "status_close";

    public TicketStatusWriter(
        ITenantDbContext db,
        TimeProvider clock,
        ITicketStatusCollisionDetector collision,
        IServiceProvider services)
    {
        _db = db;
        _clock = clock;
        _collision = collision;
        _services = services;
    }

    // The closer, voider and follow services are resolved at run time.
    private IServiceProvider Services => _services;

    /// <summary>
    /// Answers with Changed false, and no write, when the ticket already holds the requested state.
    /// Because that check comes before the closed lock and the ExpectedStateId check, a retried
    /// request that already succeeded gets the held chip back instead of an error. Refusals are
    /// thrown as DomainException, NotFoundException, ConflictException or
    /// PermissionRefusedException; none of them leaves a tracked change behind.
    /// </summary>
    public async Task<TicketStatusChangeResult> SetAsync(
        TicketStatusChange change, CancellationToken ct)
    {
        // An empty group id is refused before the ticket is read.
        if (change.GroupId == Guid.Empty)
        {
            throw new DomainException(
                "TICKET_STATUS_SYSTEM_GROUP",
                "The money state moves only through payments, close, void and reopen.");
        }

        // One select reads the ticket with its running timers and whether it
        // has active order lines.
        var ticket = await _db.Tickets.AsNoTracking()
            .Where(t => t.Id == change.TicketId)
            .Select(t => new TicketFacts(
                t.Id, t.TenantId, t.State, t.TicketTypeId, t.RemainingBalance,
                _db.TicketTimers.Count(x => x.TicketId == t.Id && x.State == "Running"),
                _db.OrderLines.Any(o => o.TicketId == t.Id
                    && o.State != "Voided" && o.State != "Cancelled")))
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Ticket), change.TicketId);

        // A voided ticket only answers a repeat of the state it already holds in this group. That
        // includes a void-through-status request sent again after it committed. Any other state,
        // or a held state whose group or definition row cannot be found, throws
        // TICKET_STATUS_TICKET_VOIDED.
        if (ticket.State == "Voided")
        {
            var held = await _db.TicketStatusValues.AsNoTracking()
                .FirstOrDefaultAsync(v => v.TicketId == change.TicketId
                    && v.GroupId == change.GroupId, ct);
            if (held is not null && held.StateId == change.StateId)
            {
                // A repeated attempt is the same observable answer.
                var heldGroup = await _db.TicketStateGroups.AsNoTracking()
                    .FirstOrDefaultAsync(g => g.Id == change.GroupId, ct);
                // When the group row is missing, the state lookup is skipped, heldState stays null
                // and control falls through to the throw.
                var heldState = heldGroup is null ? null
                    : await _db.TicketStateDefinitions.AsNoTracking()
                        .FirstOrDefaultAsync(d => d.Id == held.StateId, ct);
                if (heldState is not null)
                {
                    return new TicketStatusChangeResult(
                        false, Chip(heldGroup!, heldState, held.ChangedAt), heldState.Name,
                        change.Source, null);
                }
            }
            throw new DomainException(
                "TICKET_STATUS_TICKET_VOIDED",
                "A voided ticket's status cannot change.");
        }

        var group = await _db.TicketStateGroups.AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == change.GroupId, ct);

        // The group must be active and attached to the ticket's type.
        var applies = group is not null && group.IsActive
            && await _db.TicketStateGroupTicketTypes.AsNoTracking()
                .AnyAsync(l => l.GroupId == change.GroupId
                    && l.TicketTypeId == ticket.TicketTypeId, ct);
        if (!applies)
        {
            throw new DomainException(
                "TICKET_STATUS_GROUP_NOT_APPLICABLE",
                "This status group does not apply to this ticket's type.");
        }

        // applies is false whenever group is null, so group is non-null from here on.
        var applicable = group!;

        // Every state of the group is loaded, inactive ones too. The held state may have been
        // deactivated and still has to resolve its name and money effect, and EnsureTransition
        // needs the IsInitial flag. The target itself must be active.
        var states = await _db.TicketStateDefinitions.AsNoTracking()
            .Where(s => s.GroupKey == applicable.Id)
            .ToListAsync(ct);
        var target = states.FirstOrDefault(
            s => s.Id == change.StateId && s.IsActive)
            ?? throw new DomainException(
                "TICKET_STATUS_NOT_IN_GROUP",
                "That status is not an active status of this group.");

        // Idempotent on the observable answer: already holding it answers the
        // held value, repeats no effect and creates no history row.
        var value = await _db.TicketStatusValues
            .FirstOrDefaultAsync(v => v.TicketId == change.TicketId
                && v.GroupId == change.GroupId, ct);
        // current is null both when no value row exists and when the held StateId is not among
        // this group's states.
        var current = value is null
            ? null
            : states.FirstOrDefault(s => s.Id == value.StateId);
        // Target and held state are the same here, so the chip shows the target stamped with the
        // held row's ChangedAt, and no timestamp is taken from the clock.
        if (value is not null && value.StateId == change.StateId)
        {
            return new TicketStatusChangeResult(
                false, Chip(applicable, target, value.ChangedAt),
                current?.Name, change.Source, null);
        }

        // A closed ticket held in a closing status keeps it until reopened.
        if (current?.MoneyEffect == StatusMoneyEffect.ClosesTicket
            && ticket.State == "Closed"
            && change.Source is TicketStatusSource.User or TicketStatusSource.Rule)
        {
            // Sources other than User and Rule skip this lock and go on to the checks below.
            throw new DomainException(
                "TICKET_STATUS_LOCKED_CLOSED",
                "The ticket is closed. Reopen it first to change this status.");
        }

        // An optimistic check on the state the caller last saw. For example, with expected A and
        // held B it throws a conflict carrying B. With expected A and no value row it throws a
        // conflict carrying null. When ExpectedStateId is null the check is skipped.
        if (change.ExpectedStateId is { } expected && value?.StateId != expected)
        {
            throw Changed(value?.StateId);
        }

        var transitions = await _db.TicketStateTransitions.AsNoTracking()
            .Where(t => t.GroupKey == change.GroupId)
            .ToListAsync(ct);
        // Transitions are checked before permission and the money gate, so a move the group does
        // not allow never starts a close or a void.
        EnsureTransition(change, states, current, target, transitions);

        EnsureEffectPermission(change, target);
        // The gate can downgrade the target's effect. On a closed ticket ClosesTicket becomes a
        // plain write, and RequiresPaid always ends as a plain write once its checks pass.
        switch (MoneyGate(ticket, target))
        {
            case StatusMoneyEffect.ClosesTicket:
                return await CloseThroughStatusAsync(
                    change, applicable, states, target, current, ct);
            case StatusMoneyEffect.VoidsTicket:
                return await VoidThroughStatusAsync(
                    change, applicable, target, current, ct);
            default:
                return await WritePlainAsync(
                    change, ticket.TenantId, applicable, target, current, value, ct);
        }
    }

    // Which effect the target runs on this ticket. Statuses that need the
    // ticket paid check timers, items and balance first, and run nothing on a
    // closed ticket; a void runs as asked.
    private static StatusMoneyEffect MoneyGate(TicketFacts ticket, TicketStateDefinition target)
    {
        // The closed test comes first, so a closed ticket skips the timer, item and balance checks
        // entirely.
        bool onClosedTicket = ticket.State == "Closed";
        switch (target.MoneyEffect)
        {
            case StatusMoneyEffect.RequiresPaid:
            case StatusMoneyEffect.ClosesTicket:
                if (onClosedTicket)
                {
                    return StatusMoneyEffect.None;
                }
                // The count comes from the up-front query. The close path counts again inside its
                // transaction.
                if (ticket.RunningTimers > 0)
                {
                    throw Alnerio.Application.POS.Services.TicketTimerGuards
                        .Running(ticket.RunningTimers);
                }
                // Only order lines whose state is neither Voided nor Cancelled count as items.
                if (!ticket.HasActiveOrders)
                {
                    throw new DomainException(
                        "TICKET_STATUS_NO_ITEMS",
                        "This status needs items on the ticket, paid in full, first.")
                    {
                        Details = new { status = target.Name }
                    };
                }
                // The balance from the up-front query is passed to TicketMoneyGate.OwesNothing.
                // When that call reports money owing, the error carries the balance and the status
                // name.
                if (!TicketMoneyGate.OwesNothing(ticket.RemainingBalance, 0))
                {
                    throw new DomainException(
                        "TICKET_STATUS_REQUIRES_PAYMENT",
                        "This status needs the ticket paid in full first.")
                    {
                        Details = new
                        {
                            remainingBalance = ticket.RemainingBalance,
                            status = target.Name
                        }
                    };
                }
                // RequiresPaid only gates on payment; after the checks it writes like a plain status.
                return target.MoneyEffect == StatusMoneyEffect.ClosesTicket
                    ? StatusMoneyEffect.ClosesTicket
                    : StatusMoneyEffect.None;
            // A void runs with none of the paid checks. VoidThroughStatusAsync checks timers
            // inside the void itself.
            case StatusMoneyEffect.VoidsTicket:
                return StatusMoneyEffect.VoidsTicket;
            default:
                return StatusMoneyEffect.None;
        }
    }

    // A status that closes or voids the ticket needs the matching permission,
    // checked before any effect runs.
    private static void EnsureEffectPermission(
        TicketStatusChange change, TicketStateDefinition target)
    {
        // A null HasPermission delegate means no check at all, here and for a transition's own
        // permission in EnsureTransition.
        var authorize = change.HasPermission;
        if (authorize is null)
        {
            return;
        }
        // Only close and void carry a permission here. RequiresPaid and plain statuses need none
        // beyond the transition's own permission.
        var key = target.MoneyEffect switch
        {
            StatusMoneyEffect.ClosesTicket => "pos:receive_payment",
            StatusMoneyEffect.VoidsTicket => "pos:void_ticket",
            _ => null
        };
        // The check uses the target's declared effect, not the gated one. A closing status on an
        // already closed ticket still needs the close permission even though it writes plainly.
        if (key is not null && !authorize(key))
        {
            throw new PermissionRefusedException(
                "TICKET_STATUS_TRANSITION_FORBIDDEN",
                "This status change needs a permission you do not have.")
            {
                Details = new { permission = key }
            };
        }
    }

    /// <summary>
    /// Takes current and value as SetAsync saw them. It builds the new or moved value row plus one
    /// history row, then saves them together in one SaveChangesAsync call.
    /// </summary>
    private async Task<TicketStatusChangeResult> WritePlainAsync(
        TicketStatusChange change,
        Guid tenantId,
        TicketStateGroup applicable,
        TicketStateDefinition target,
        TicketStateDefinition? current,
        TicketStatusValue? value,
        CancellationToken ct)
    {
        // One clock read; this instant stamps the value and its history.
        var now = _clock.GetUtcNow().UtcDateTime;
        // Only a newly created row can lose to another writer inserting the same ticket and group
        // first, so the duplicate filter below depends on this flag.
        var firstValue = value is null;
        if (value is null)
        {
            value = TicketStatusValue.Create(
                tenantId, change.TicketId, applicable.Id, target.Id,
                change.Source, change.UserId, now);
            _db.TicketStatusValues.Add(value);
        }
        else
        {
            // The value was read tracked, so moving it marks that row modified rather than adding
            // another.
            value.MoveTo(target.Id, change.Source, change.UserId, now);
        }

        // The history row records the previous state id, which is null on a first write, and the
        // same instant as the value.
        var history = TicketStatusHistory.Create(
            tenantId, change.TicketId, applicable.Id, current?.Id, target.Id,
            change.Source, change.UserId, now);
        _db.TicketStatusHistory.Add(history);

        // A concurrent write, or a duplicate first value, answers as a
        // conflict carrying the state now held.
        var lost = 0;
        // lost is 1 for a concurrency conflict and 2 for a duplicate first value.
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            lost = 1;
        }
        catch (DbUpdateException dup) when (firstValue && _collision.IsDuplicateValue(dup))
        {
            lost = 2;
        }
        catch (DbUpdateException)
        {
            // Any other save failure propagates, clean for the next write.
            _db.Entry(value!).State = EntityState.Detached;
            _db.Entry(history).State = EntityState.Detached;
            throw;
        }

        // Either code ends the same way: the rows are detached, the held state is read again, and
        // the conflict is thrown.
        switch (lost)
        {
            case 1:
                throw await LostRaceAsync(change, value, history, ct);
            case 2:
                throw await LostRaceAsync(change, value, history, ct);
        }

        // Changed is true, the chip is stamped with the instant written, and the previous state's
        // name goes back with it.
        return new TicketStatusChangeResult(
            true, Chip(applicable, target, now), current?.Name,
            change.Source, null);
    }

    // Writes a follow status: the value and a history row, sourced as a
    // follow. Returns null when the value already holds the state.
    internal async Task<TicketStatusChangeResult?> ApplyFollowAsync(
        Guid ticketId,
        Guid groupId,
        Guid stateId,
        Guid? userId,
        List<object>? touched,
        CancellationToken ct)
    {
        // FirstAsync throws when the group or state id does not exist, rather than returning null.
        var group = await _db.TicketStateGroups.AsNoTracking()
            .FirstAsync(g => g.Id == groupId, ct);
        var target = await _db.TicketStateDefinitions.AsNoTracking()
            .FirstAsync(s => s.Id == stateId, ct);

        // The tenant comes from the group row, not from the ticket.
        var tenantId = group.TenantId;

        // A concurrency conflict retries once against fresh facts.
        for (var attempt = 1; ; attempt++)
        {
            // Read tracked on each attempt. After the detach, the next read loads the row as it is
            // now instead of the stale copy.
            var value = await _db.TicketStatusValues.FirstOrDefaultAsync(
                v => v.TicketId == ticketId && v.GroupId == groupId, ct);
            // null means nothing was written and no history row was added.
            if (value is not null && value.StateId == stateId)
            {
                return null;
            }

            var fromStateId = value?.StateId;
            // The previous state's name is looked up by id alone. It is null when there was no
            // value, or when the id matches no definition.
            var previousCode = fromStateId is null
                ? null
                : await _db.TicketStateDefinitions.AsNoTracking()
                    .Where(s => s.Id == fromStateId.Value)
                    .Select(s => s.Name)
                    .FirstOrDefaultAsync(ct);

            var now = _clock.GetUtcNow().UtcDateTime;
            if (value is null)
            {
                // Follow writes are always sourced as System, whatever source started the change.
                value = TicketStatusValue.Create(
                    tenantId, ticketId, groupId, stateId,
                    TicketStatusSource.System, userId, now);
                _db.TicketStatusValues.Add(value);
            }
            else
            {
                value.MoveTo(stateId, TicketStatusSource.System, userId, now);
            }

            var history = TicketStatusHistory.Create(
                tenantId, ticketId, groupId, fromStateId, stateId,
                TicketStatusSource.System, userId, now);
            _db.TicketStatusHistory.Add(history);
            // Both rows go into the caller's list when one is given. After a retry, the detached
            // rows from the first attempt stay in it next to the new ones.
            touched?.Add(value);
            touched?.Add(history);

            try
            {
                await _db.SaveChangesAsync(ct);
                return new TicketStatusChangeResult(
                    true, Chip(group, target, now), previousCode,
                    TicketStatusSource.System, null);
            }
            catch (DbUpdateConcurrencyException) when (attempt == 1)
            {
                // Detach both rows and retry once; a second conflict
                // propagates.
                _db.Entry(value).State = EntityState.Detached;
                _db.Entry(history).State = EntityState.Detached;
            }
        }
    }

    // The race lost between the read and the write: this instance's rows
    // leave the context, and the freshly held state rides the conflict.
    private async Task<ConflictException> LostRaceAsync(
        TicketStatusChange change,
        TicketStatusValue value,
        TicketStatusHistory history,
        CancellationToken ct)
    {
        // Both rows leave the context first, so the re-read below and any later save do not see
        // this call's attempt.
        _db.Entry(value).State = EntityState.Detached;
        _db.Entry(history).State = EntityState.Detached;
        // Untracked, so the answer is what the database holds now. It is null when no value row
        // exists for the group.
        var heldNow = await _db.TicketStatusValues.AsNoTracking()
            .Where(v => v.TicketId == change.TicketId && v.GroupId == change.GroupId)
            .Select(v => (Guid?)v.StateId)
            .FirstOrDefaultAsync(ct);
        // The conflict is returned, not thrown; both callers throw it.
        return Changed(heldNow);
    }

    // When the group defines transitions, the move from the current status
    // (or the initial one) must be listed, with its permission if it has one.
    private static void EnsureTransition(
        TicketStatusChange change,
        List<TicketStateDefinition> states,
        TicketStateDefinition? current,
        TicketStateDefinition target,
        List<TicketStateTransition> transitions)
    {
        // A group with no transition rows accepts any active state.
        if (transitions.Count == 0)
        {
            return;
        }
        // The initial state only stands in for the current one when the ticket holds no value in
        // this group.
        var initial = current is null
            ? states.FirstOrDefault(s => s.IsInitial)
            : null;
        // Setting the initial state as the first value always passes, with no listed transition
        // and no permission check.
        if (current is null && initial is not null && target.Id == initial.Id)
        {
            return;
        }
        // Transitions match on state names, not ids. For example, with no held value, initial New
        // and target Ready, a row from New to Ready must exist.
        var from = current?.Name ?? initial?.Name ?? string.Empty;
        var transition = transitions.FirstOrDefault(
            t => t.FromState == from && t.ToState == target.Name);
        if (transition is null)
        {
            throw new DomainException(
                "TICKET_STATUS_TRANSITION_NOT_ALLOWED",
                "This status cannot follow the current one.")
            {
                Details = new { from, to = target.Name }
            };
        }
        // A transition's permission is only checked when the change carries a HasPermission
        // delegate.
        var required = transition.RequiredPermission;
        if (required is not null)
        {
            var authorize = change.HasPermission;
            if (authorize is not null && !authorize(required))
            {
                throw new PermissionRefusedException(
                    "TICKET_STATUS_TRANSITION_FORBIDDEN",
                    "This status change needs a permission you do not have.")
                {
                    Details = new { permission = required }
                };
            }
        }
    }

    // "Someone moved it while you looked." The fresh state, and only it, may
    // ride the refusal.
    private static ConflictException Changed(Guid? currentStateId)
    {
        // Details carry currentStateId, which may be null. It is null when no value row exists,
        // and always null from WriteRequestedAsync.
        return new ConflictException(
            "TICKET_STATUS_CHANGED",
            "Someone changed this ticket's status. Refresh and try again.")
        {
            Details = new { currentStateId }
        };
    }

    // The chip as rendered: group and state fields copied off the rows at
    // result time.
    internal static TicketStatusChipDto Chip(
        TicketStateGroup g,
        TicketStateDefinition s,
        DateTime at)
    {
        // The money effect is sent as the enum member's name. at is either the held row's
        // ChangedAt or the instant just written, as chosen by the caller.
        return new TicketStatusChipDto(
            g.Id, g.Code, g.NameAr, g.NameEn,
            s.Id, s.Name, s.DisplayNameAr, s.DisplayNameEn, s.Color,
            s.IsTerminal, at, s.MoneyEffect.ToString());
    }

    // Closes the ticket through the status: claim the close, run the follow,
    // write the requested status, all in one transaction or savepoint.
    // PublishAsync sends the signals after the commit.
    private async Task<TicketStatusChangeResult> CloseThroughStatusAsync(
        TicketStatusChange change,
        TicketStateGroup applicable,
        List<TicketStateDefinition> states,
        TicketStateDefinition target,
        TicketStateDefinition? current,
        CancellationToken ct)
    {
        // Both services are resolved from the provider on each call.
        var closer = Services.GetRequiredService<Alnerio.Application.POS.Services.TicketCloser>();
        var follow = Services.GetRequiredService<TicketStatusFollow>();

        // Validation runs before any transaction is opened. If it reports the ticket already
        // closed, no transaction is started at all.
        var validation = await closer.ValidateAsync(change.TicketId, ct);

        // A ticket already closed takes the status as a plain write.
        if (validation.AlreadyClosed)
        {
            return await WritePlainOnClosedAsync(change, applicable, target, current, ct);
        }

        // ownTx is null when the caller already holds a transaction; in that case the work runs
        // under a savepoint.
        var ownTx = await StartAsync(ct);
        try
        {
            // The claim runs inside the transaction or savepoint. Every outcome other than the
            // three below goes on to close.
            var claim = await closer.ClaimAsync(validation, ct);
            switch (claim.Result)
            {
                // Thrown inside the try, so the catch abandons the transaction or savepoint.
                case Alnerio.Application.POS.Services.CloseClaim.Voided:
                    throw new DomainException(
                        "TICKET_STATUS_TICKET_VOIDED",
                        "A voided ticket's status cannot change.");
                case Alnerio.Application.POS.Services.CloseClaim.Conflict:
                    throw Alnerio.Application.POS.Services.TicketCloser.Conflict();
                // The claim found the ticket already closed. The transaction or savepoint is
                // abandoned first, so the plain write below does not run in this call's own
                // transaction.
                case Alnerio.Application.POS.Services.CloseClaim.AlreadyClosed:
                    await AbandonAsync(ownTx);
                    // Cleared so that the catch, if the plain write throws, does not dispose the
                    // same transaction again.
                    ownTx = null;
                    return await WritePlainOnClosedAsync(change, applicable, target, current, ct);
            }

            // Timers are counted again inside the transaction, because MoneyGate used the count
            // read before it began.
            await Alnerio.Application.POS.Services.TicketTimerGuards
                .EnsureNoneRunningAsync(_db, change.TicketId, ct);
            // The follow runs before the requested status is written, and receives the requested
            // group's id.
            var followed = await follow.ForCloseAsync(
                change.TicketId, change.UserId, ct, change.GroupId);
            // This write fails with a conflict if the held value has moved since SetAsync read it.
            // That undoes the claim and the follow too.
            var requested = await WriteRequestedAsync(
                change, applicable, target, current, ct);

            // Commits the own transaction, or releases the savepoint when running inside the
            // caller's.
            await FinishAsync(ownTx, ct);
            ownTx = null;
            // The close outcome rides on the result so PublishAsync can send the closer's and
            // follow's signals after the caller commits.
            return requested with
            {
                MoneyEffectApplied = "Closed",
                EffectRun = new StatusEffectRun
                {
                    Close = validation,
                    CloseWasHeld = claim.CloseWasHeld,
                    Follow = followed
                }
            };
        }
        catch
        {
            // Any failure, including the domain refusals above, rolls back the claim, the follow
            // and the write together.
            await AbandonAsync(ownTx);
            throw;
        }
    }

    // Voids the ticket through the status, then writes the requested status
    // inside the void, after the void's follow.
    private async Task<TicketStatusChangeResult> VoidThroughStatusAsync(
        TicketStatusChange change,
        TicketStateGroup applicable,
        TicketStateDefinition target,
        TicketStateDefinition? current,
        CancellationToken ct)
    {
        // Resolved per call, like the services on the close path.
        var voider = Services.GetRequiredService<Alnerio.Application.POS.Services.TicketVoider>();
        var follow = Services.GetRequiredService<TicketStatusFollow>();

        // The request's Reason goes to the voider's validation.
        var validation = await voider.ValidateAsync(
            change.TicketId, change.Reason, ct);

        // Both are assigned inside the callback that VoidAsync runs. The method reads them only
        // after VoidAsync has returned.
        FollowOutcome? followed = null;
        TicketStatusChangeResult? requested = null;
        // The timer check, the follow and the requested write run inside the voider's callback,
        // with the token it passes.
        await voider.VoidAsync(
            validation,
            change.DrawerTerminalId,
            async innerCt =>
            {
                await Alnerio.Application.POS.Services.TicketTimerGuards
                    .EnsureNoneRunningAsync(_db, change.TicketId, innerCt);
                followed = await follow.ForVoidAsync(
                    change.TicketId, change.UserId, innerCt, change.GroupId);
                requested = await WriteRequestedAsync(
                    change, applicable, target, current, innerCt);
            },
            ct);

        // Uses the result set by the callback, adding the applied effect and the void validation
        // that PublishAsync later needs.
        return requested! with
        {
            MoneyEffectApplied = "Voided",
            EffectRun = new StatusEffectRun { Void = validation, Follow = followed }
        };
    }

    // The requested status written inside a close or void: the held value
    // must still be the one seen, and a lost race answers as a conflict.
    private async Task<TicketStatusChangeResult> WriteRequestedAsync(
        TicketStatusChange change,
        TicketStateGroup applicable,
        TicketStateDefinition target,
        TicketStateDefinition? current,
        CancellationToken ct)
    {
        // Read tracked so the value row can be moved in place if it is still the one SetAsync saw.
        var value = await _db.TicketStatusValues
            .FirstOrDefaultAsync(v => v.TicketId == change.TicketId
                && v.GroupId == change.GroupId, ct);
        // Compares against the state seen at the start of SetAsync. For example, seen nothing but
        // now held A throws a conflict carrying A, which ends the whole close or void.
        if (value?.StateId != current?.Id)
        {
            throw Changed(value?.StateId);
        }

        var now = _clock.GetUtcNow().UtcDateTime;
        if (value is null)
        {
            value = TicketStatusValue.Create(
                applicable.TenantId, change.TicketId, applicable.Id, target.Id,
                change.Source, change.UserId, now);
            _db.TicketStatusValues.Add(value);
        }
        else
        {
            value.MoveTo(target.Id, change.Source, change.UserId, now);
        }

        var history = TicketStatusHistory.Create(
            applicable.TenantId, change.TicketId, applicable.Id, current?.Id, target.Id,
            change.Source, change.UserId, now);
        _db.TicketStatusHistory.Add(history);

        // Both a concurrency conflict and a duplicate first value detach the rows and end as a
        // conflict. Unlike WritePlainAsync, there is no re-read, so no state rides it.
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
            when (ex is DbUpdateConcurrencyException || _collision.IsDuplicateValue(ex))
        {
            _db.Entry(value).State = EntityState.Detached;
            _db.Entry(history).State = EntityState.Detached;
            throw Changed(null);
        }

        return new TicketStatusChangeResult(
            true, Chip(applicable, target, now), current?.Name,
            change.Source, null);
    }

    // A closing status on a ticket that is already closed: no second close,
    // only the status value. A repeat answers the held value.
    private async Task<TicketStatusChangeResult> WritePlainOnClosedAsync(
        TicketStatusChange change,
        TicketStateGroup applicable,
        TicketStateDefinition target,
        TicketStateDefinition? seen,
        CancellationToken ct)
    {
        // Read tracked, and then reloaded below, because it is compared to the state seen at the
        // start.
        var value = await _db.TicketStatusValues
            .FirstOrDefaultAsync(v => v.TicketId == change.TicketId
                && v.GroupId == change.GroupId, ct);
        if (value is not null)
        {
            // Reloaded: the tracked value may be stale from an earlier read
            // in this context.
            await _db.Entry(value).ReloadAsync(ct);
        }

        // A repeat of the closing status answers with the held value and writes nothing.
        if (value is not null && value.StateId == target.Id)
        {
            return new TicketStatusChangeResult(
                false, Chip(applicable, target, value.ChangedAt),
                target.Name, change.Source, null);
        }
        // seen is the state SetAsync read. Any other held value means another writer moved it in
        // between.
        if (value?.StateId != seen?.Id)
        {
            throw Changed(value?.StateId);
        }
        // The held state's definition is read again after the reload and passed to
        // WritePlainAsync, which maps save failures to a conflict.
        var current = value is null
            ? null
            : await _db.TicketStateDefinitions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == value.StateId, ct);
        return await WritePlainAsync(
            change, applicable.TenantId, applicable, target, current, value, ct);
    }

    private async Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction?> StartAsync(
        CancellationToken ct)
    {
        // With a caller's transaction open, only a named savepoint is taken and null is returned.
        // FinishAsync and AbandonAsync read that null as work inside the caller's transaction.
        var current = _db.Database.CurrentTransaction;
        if (current is not null)
        {
            await current.CreateSavepointAsync(CloseSavepoint, ct);
            return null;
        }
        // Otherwise this call owns a new transaction and must commit or dispose it.
        return await _db.Database.BeginTransactionAsync(ct);
    }

    private async Task FinishAsync(
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? ownTx,
        CancellationToken ct)
    {
        // An own transaction is committed and then disposed.
        if (ownTx is not null)
        {
            await ownTx.CommitAsync(ct);
            await ownTx.DisposeAsync();
        }
        else
        {
            // A savepoint is released only, leaving the commit to the caller's transaction.
            await _db.Database.CurrentTransaction!.ReleaseSavepointAsync(CloseSavepoint, ct);
        }
    }

    private async Task AbandonAsync(
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? ownTx)
    {
        // Disposing an own transaction that was never committed rolls it back.
        if (ownTx is not null)
        {
            await ownTx.DisposeAsync();
        }
        else
        {
            // The savepoint rollback is not tied to the request's token. Any error it raises is
            // swallowed.
            var current = _db.Database.CurrentTransaction;
            if (current is not null)
            {
                try
                {
                    await current.RollbackToSavepointAsync(CloseSavepoint);
                }
                catch (Exception)
                {
                    // The caller's transaction will be rolled back whole.
                }
            }
        }
    }

    // Sends the signals of a status change after its commit.
    public async Task PublishAsync(
        Guid ticketId, TicketStatusChangeResult result,
        Guid userId, Guid? terminalId, CancellationToken ct)
    {
        // EffectRun is set only by the close and void paths, so a plain write skips straight to
        // the change event.
        var run = result.EffectRun;
        if (run is not null)
        {
            // Close signals carry whether the close was already held when the claim ran.
            if (run.Close is { } close)
            {
                await Services
                    .GetRequiredService<Alnerio.Application.POS.Services.TicketCloser>()
                    .PublishAsync(close, run.CloseWasHeld, ct);
            }
            if (run.Void is { } voidded)
            {
                await Services
                    .GetRequiredService<Alnerio.Application.POS.Services.TicketVoider>()
                    .PublishAsync(voidded, ct);
            }
            // The follow's after-commit step runs for both close and void, with the Follow outcome
            // they recorded, which may be null.
            await Services
                .GetRequiredService<TicketStatusFollow>()
                .AfterCommitAsync(run.Follow, terminalId, ct);
        }

        // Only a real change is announced.
        if (result.Changed)
        {
            await Services.GetRequiredService<TicketStatusEvents>()
                .PublishAsync(ticketId, result, userId, terminalId, ct);
        }
    }

    // The ticket facts the writer reads up front, in one query.
    private sealed record TicketFacts(
        Guid Id,
        Guid TenantId,
        string State,
        Guid TicketTypeId,
        decimal RemainingBalance,
        int RunningTimers,
        bool HasActiveOrders);
}
