using System.Text.Json;

using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.POS.Aggregates;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.StatusGroups;

// Moves the ticket's applicable status groups after a money action (close, void, reopen, refund,
// balance raise). A move that fails inside a caller's transaction rolls back to a savepoint, so the
// money action still commits; the failed moves are retried after the commit and, if they fail again,
// are written to the automation log and reported to the tenant's managers.
public class TicketStatusFollow(ITenantDbContext db, TicketStatusWriter writer, TicketStatusEvents events,
    ICurrentTenantService tenant, TimeProvider clock, DeferredEvents deferred, ILogger<TicketStatusFollow> logger)
{
    private const string Savepoint = "status_follow";
    public const string FailedAuditAction = "TicketStatusFollowFailed";

    /// <summary>
    /// These are test hooks run at the start of a follow or of a retry to force a failure.
    /// </summary>
    internal Func<Task>? FailNextForTests { get; set; }
    internal Func<Task>? FailRetryForTests { get; set; }

    /// <summary>
    /// This holds an outcome waiting for AfterCommitPendingAsync once the caller's transaction
    /// commits.
    /// </summary>
    public FollowOutcome? PendingOutcome { get; set; }

    public async Task<FollowOutcome> ForCloseAsync(Guid ticketId, Guid? userId, CancellationToken ct,
        Guid? exceptGroupId = null)
    {
        return await RunAsync(ticketId, userId, exceptGroupId, "Close", ct);
    }

    public async Task<FollowOutcome> ForVoidAsync(Guid ticketId, Guid? userId, CancellationToken ct,
        Guid? exceptGroupId = null)
    {
        return await RunAsync(ticketId, userId, exceptGroupId, "Void", ct);
    }

    public async Task<FollowOutcome> ForReopenAsync(Guid ticketId, Guid? userId, CancellationToken ct)
    {
        return await RunAsync(ticketId, userId, null, "Reopen", ct);
    }

    public async Task<FollowOutcome> ForRefundAsync(Guid ticketId, Guid? userId, CancellationToken ct)
    {
        return await ForOwingAsync(ticketId, userId, "Refund", ct);
    }

    public async Task<FollowOutcome> ForBalanceRaisedAsync(Guid ticketId, Guid? userId, CancellationToken ct)
    {
        return await ForOwingAsync(ticketId, userId, "BalanceRaised", ct);
    }

    public async Task<FollowOutcome> ForBalanceRaisedAsync(Guid ticketId, CancellationToken ct)
    {
        // This overload attributes the move to the current tenant user.
        return await ForOwingAsync(ticketId, tenant.UserId, "BalanceRaised", ct);
    }

    // Skips the follow entirely when none of the ticket's current states is owing or settled.
    private async Task<FollowOutcome> ForOwingAsync(Guid ticketId, Guid? userId, string operation, CancellationToken ct)
    {
        // A cheap existence check that avoids loading groups and history when no state carries an
        // owing or settled effect.
        if (!await db.TicketStatusValues.AsNoTracking()
                .AnyAsync(v => v.TicketId == ticketId
                    && db.TicketStateDefinitions.Any(s => s.Id == v.StateId
                        && (s.MoneyEffect == StatusMoneyEffect.RequiresPaid || s.MoneyEffect == StatusMoneyEffect.ClosesTicket)), ct))
        {
            return FollowOutcome.None(ticketId);
        }
        return await RunAsync(ticketId, userId, null, operation, ct);
    }

    private delegate List<FollowMove> Planner(List<ApplicableGroup> groups,
        ILookup<Guid, TicketStatusHistory> history, bool owing);

    // Picks the planner for an operation, together with the flag the applicable groups are loaded
    // with. Close and Void move each group to its settled or void state; Reopen and the owing
    // operations walk each group back through its status history.
    private static (bool Owing, Planner Plan) PlannerOf(string operation)
    {
        switch (operation)
        {
            case "Close":
                // Close skips groups that have no settled state, and groups whose current state
                // already counts as settled.
                return (false, (groups, _, _) => groups
                    .Select(g => (g, Target: StatusEffectPicks.Pick(g.States, StatusMoneyEffect.ClosesTicket)))
                    .Where(x => x.Target != null
                        && !StatusEffectPicks.HoldsAny(x.g.States, x.g.CurrentStateId, StatusMoneyEffect.ClosesTicket))
                    .Select(x => new FollowMove(x.g.Group.Id, x.Target!.Id))
                    .ToList());
            case "Void":
                // Void skips groups that have no void state, and groups whose current state
                // already counts as void.
                return (false, (groups, _, _) => groups
                    .Select(g => (g, Target: StatusEffectPicks.Pick(g.States, StatusMoneyEffect.VoidsTicket)))
                    .Where(x => x.Target != null
                        && !StatusEffectPicks.HoldsAny(x.g.States, x.g.CurrentStateId, StatusMoneyEffect.VoidsTicket))
                    .Select(x => new FollowMove(x.g.Group.Id, x.Target!.Id))
                    .ToList());
            case "Reopen":
                // Reopen only walks back groups sitting in a closing (settled) state. The owing
                // flag comes from the remaining balance.
                return (true, (groups, history, owing) => groups
                    .Where(g => g.Current?.MoneyEffect is StatusMoneyEffect.ClosesTicket)
                    .Select(g => WalkBack(g, history, owing))
                    .OfType<FollowMove>()
                    .ToList());
            default:
                // Refund and BalanceRaised always plan as owing, so a walk-back never lands on an
                // owing state, whatever the balance.
                return (true, (groups, history, _) => groups
                    .Where(g => g.Current?.MoneyEffect is StatusMoneyEffect.RequiresPaid or StatusMoneyEffect.ClosesTicket)
                    .Select(g => WalkBack(g, history, owing: true))
                    .OfType<FollowMove>()
                    .ToList());
        }
    }

    // Starting at the newest history row that entered the group's current state, the move goes back
    // to the first earlier FromStateId that is a usable target. Without one, the group's initial
    // state is the fallback, unless the group is already in it.
    private static FollowMove? WalkBack(ApplicableGroup g, ILookup<Guid, TicketStatusHistory> history, bool owing)
    {
        Guid? target = null;
        var rows = history[g.Group.Id].ToList();
        // If no row ever entered the current state, no history target is tried and only the
        // initial-state fallback applies.
        var last = rows.FindIndex(r => r.ToStateId == g.CurrentStateId);
        if (last >= 0)
        {
            for (var i = last; i < rows.Count; i++)
            {
                if (rows[i].FromStateId is { } from
                    && g.States.FirstOrDefault(s => s.Id == from) is { } state
                    && IsTarget(state, g.CurrentStateId, owing))
                {
                    target = state.Id;
                    break;
                }
            }
        }
        // The fallback also yields no move when the group has no initial state defined.
        target ??= g.States.FirstOrDefault(s => s.IsInitial) is { } initial
            && initial.Id != g.CurrentStateId ? initial.Id : (Guid?)null;

        return target is { } id ? new FollowMove(g.Group.Id, id) : null;
    }

    // A usable target is active, is not the current state, is neither settled nor void, and is not
    // an owing state while the ticket still owes money.
    private static bool IsTarget(TicketStateDefinition state, Guid? currentStateId, bool owing) =>
        state.IsActive && state.Id != currentStateId
        && state.MoneyEffect is not (StatusMoneyEffect.ClosesTicket or StatusMoneyEffect.VoidsTicket)
        && (!owing || state.MoneyEffect != StatusMoneyEffect.RequiresPaid);

    private async Task<List<FollowMove>> PlanMovesAsync(Guid ticketId, Guid? exceptGroupId, string operation,
        CancellationToken ct)
    {
        var (owing, plan) = PlannerOf(operation);

        var ticket = await db.Tickets.AsNoTracking().Where(t => t.Id == ticketId)
            .Select(t => new { t.TicketTypeId, t.RemainingBalance }).FirstOrDefaultAsync(ct);
        // A missing ticket produces no moves, not an error.
        if (ticket == null) return [];

        // The excepted group is dropped before history is loaded, so it is never moved by this
        // follow.
        var groups = (await TicketApplicableGroups.LoadAsync(db, ticketId, ticket.TicketTypeId, ct, includeHidden: owing))
            .Where(g => exceptGroupId == null || g.Group.Id != exceptGroupId)
            .ToList();
        if (groups.Count == 0) return [];

        var groupIds = groups.Select(g => g.Group.Id).ToList();
        var rows = await db.TicketStatusHistory.AsNoTracking()
            .Where(h => h.TicketId == ticketId && groupIds.Contains(h.GroupId))
            .ToListAsync(ct);
        // History is ordered newest first within each group, so the index search below finds the
        // latest entry into the current state and the loop then walks back through older rows.
        var history = rows.OrderByDescending(h => h.At).ToLookup(h => h.GroupId);

        // The ticket counts as owing only above one cent. For example, a remaining balance of 0.01
        // is treated as settled and 0.02 as owing.
        return plan(groups, history, ticket.RemainingBalance > 0.01m);
    }

    private async Task<FollowOutcome> RunAsync(Guid ticketId, Guid? userId, Guid? exceptGroupId, string operation, CancellationToken ct)
    {
        var outcome = new FollowOutcome(ticketId, userId, operation);

        // The caller's pending changes are saved first, so a rollback below only takes back the moves.
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(ct);

        var moves = new List<FollowMove>();
        var touched = new List<object>();
        // A null value means there is no ambient transaction, so saves commit directly and no
        // savepoint is used.
        var tx = db.Database.CurrentTransaction;
        var savepoint = false;
        try
        {
            moves = await PlanMovesAsync(ticketId, exceptGroupId, operation, ct);
            // Returning early when there are no moves means no savepoint is created for a no-op.
            if (moves.Count == 0)
                return outcome;

            // Inside a caller's transaction a failed save would leave it unusable; the savepoint
            // lets the moves be undone on their own.
            if (tx != null)
            {
                await tx.CreateSavepointAsync(Savepoint, ct);
                savepoint = true;
            }

            if (FailNextForTests != null)
            {
                // The hook is cleared before it is invoked, so each injected failure fires exactly
                // once.
                var fail = FailNextForTests;
                FailNextForTests = null;
                await fail();
            }

            foreach (var move in moves)
            {
                var result = await writer.ApplyFollowAsync(ticketId, move.GroupId, move.StateId, userId, touched, ct);
                // A null result means the writer made no change for that group, so there is
                // nothing to publish.
                if (result != null) outcome.Moved.Add(result);
            }

            // The savepoint is released only after every move has applied, which keeps the moves
            // inside the caller's transaction.
            if (savepoint)
                await tx!.ReleaseSavepointAsync(Savepoint, ct);

            return outcome;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // CancellationToken.None: the rollback has to run even when the caller's token is cancelled.
            if (savepoint)
                await tx!.RollbackToSavepointAsync(Savepoint, CancellationToken.None);

            // Entities the writer attached are detached so that a later SaveChanges does not try
            // to persist the rolled-back moves again.
            foreach (var entity in touched)
                db.Entry(entity).State = EntityState.Detached;
            // Moved is cleared so that no event is published for a move that was rolled back.
            outcome.Moved.Clear();
            // Every planned move is marked failed, including any applied before the exception,
            // because the savepoint rollback undid those too.
            outcome.Failed.AddRange(moves);
            logger.LogWarning(ex,
                "Status follow failed for ticket {TicketId}; the money action commits and the move is retried after it",
                ticketId);
            return outcome;
        }
    }

    // Called after the money action commits. Each failed move is retried once on its own; a move
    // that fails again is logged and recorded. When events must be deferred, the failed groups are
    // written to the outbox instead of being retried here. The moves that landed are published last.
    public async Task AfterCommitAsync(FollowOutcome outcome, Guid? terminalId, CancellationToken ct)
    {
        if (outcome is null || outcome.IsEmpty)
            return;

        // In deferred mode the outbox entry carries only the group ids; the worker plans the
        // target states again when it retries.
        if (deferred.MustDefer && outcome.Failed.Count > 0)
        {
            var tenantId = await db.Tickets.AsNoTracking().Where(t => t.Id == outcome.TicketId)
                .Select(t => t.TenantId).FirstOrDefaultAsync(ct);
            var branchId = await db.Tickets.AsNoTracking().Where(t => t.Id == outcome.TicketId)
                .Select(t => t.BranchId).FirstOrDefaultAsync(ct);
            await deferred.WriteAsync(new FollowRetryPayloadV1(
                new DeferredScope(tenantId, branchId, outcome.UserId ?? Guid.Empty, terminalId),
                outcome.TicketId, outcome.Operation,
                outcome.Failed.Select(m => m.GroupId).Distinct().ToList(), outcome.UserId), ct);
            // The failures are now entirely the worker's to retry and record.
            outcome.Failed.Clear();
        }

        // Each retry runs on its own, so one failing group does not stop the others from being
        // retried.
        foreach (var move in outcome.Failed)
        {
            var touched = new List<object>();
            try
            {
                if (FailRetryForTests != null)
                {
                    // The hook is cleared before it is invoked, so only the first retry fails.
                    var fail = FailRetryForTests;
                    FailRetryForTests = null;
                    await fail();
                }

                var result = await writer.ApplyFollowAsync(outcome.TicketId, move.GroupId, move.StateId, outcome.UserId, touched, ct);
                if (result != null) outcome.Moved.Add(result);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                foreach (var entity in touched)
                {
                    db.Entry(entity).State = EntityState.Detached;
                }

                logger.LogError(ex,
                    "Status follow retry failed for ticket {TicketId}, group {GroupId}",
                    outcome.TicketId, move.GroupId);

                await RecordFailureAsync(outcome, move, ex, ct);
            }
        }
        // Failed is emptied so that a second call with the same outcome neither retries nor
        // records these moves again.
        outcome.Failed.Clear();

        foreach (var result in outcome.Moved)
            await events.PublishAsync(outcome.TicketId, result, outcome.UserId ?? Guid.Empty, terminalId, ct);
        // Moved is emptied after publishing so that the same events are never published twice for
        // one outcome.
        outcome.Moved.Clear();
    }

    // Runs the outcome held in PendingOutcome. The property is cleared first, so a retry that throws
    // cannot leave the same outcome behind to be run a second time.
    public async Task AfterCommitPendingAsync(CancellationToken ct)
    {
        var outcome = PendingOutcome;
        PendingOutcome = null;
        // A null PendingOutcome is passed through unchanged, and AfterCommitAsync returns
        // immediately for it.
        await AfterCommitAsync(outcome!, tenant.TerminalId, ct);
    }

    // Runs a follow retry from the outbox: the target states are planned again for the payload's
    // groups and applied; a failure propagates so the dispatcher records it through
    // RecordDeferredFailureAsync. The moves that landed are published.
    public async Task RetryDeferredAsync(FollowRetryPayloadV1 p, CancellationToken ct)
    {
        var moves = (await PlanMovesAsync(p.TicketGuid, null, p.Operation, ct))
            .Where(m => p.GroupIds.Contains(m.GroupId)).ToList();
        var moved = new List<TicketStatusChangeResult>();
        foreach (var move in moves)
        {
            var result = await writer.ApplyFollowAsync(p.TicketGuid, move.GroupId, move.StateId, p.FollowUserId, null, ct);
            if (result != null) moved.Add(result);
        }
        foreach (var result in moved)
            await events.PublishAsync(p.TicketGuid, result, p.FollowUserId ?? Guid.Empty, p.Scope.TerminalId, ct);
    }

    // Records a deferred retry that failed for good, one failure per group of the payload.
    public async Task RecordDeferredFailureAsync(FollowRetryPayloadV1 p, Exception ex, CancellationToken ct)
    {
        var outcome = new FollowOutcome(p.TicketGuid, p.FollowUserId, p.Operation);
        foreach (var groupId in p.GroupIds)
            await RecordFailureAsync(outcome, new FollowMove(groupId, Guid.Empty), ex, ct);
    }

    // Writes the automation log row and a warning notification to each of the tenant's managers.
    // A failure here is only logged.
    private async Task RecordFailureAsync(FollowOutcome outcome, FollowMove move, Exception ex, CancellationToken ct)
    {
        var added = new List<object>();
        try
        {
            var (ticketTenant, ticketNumber) = await db.Tickets.AsNoTracking().Where(t => t.Id == outcome.TicketId)
                .Select(t => new Tuple<Guid, string?>(t.TenantId, t.DisplayNumber)).FirstOrDefaultAsync(ct)
                ?? new(tenant.TenantId, null);
            var stateAr = (await db.TicketStateDefinitions.AsNoTracking().Where(s => s.Id == move.StateId)
                .Select(s => new { s.Name, s.DisplayNameAr, s.DisplayNameEn }).FirstOrDefaultAsync(ct))?.DisplayNameAr;
            var group = await db.TicketStateGroups.AsNoTracking().Where(g => g.Id == move.GroupId).Select(g => g.NameAr)
                .FirstOrDefaultAsync(ct);

            var reason = $"{ex.GetType().Name}: {ex.Message}";
            var at = clock.GetUtcNow().UtcDateTime;
            // The AuditLog row is the ticket's automation log, and carries the reason — the one
            // place that keeps the exception text rather than a localised notification key.
            added.Add(db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, FailedAuditAction, JsonSerializer.Serialize(
                new Dictionary<string, object?>
                {
                    ["ticketId"] = outcome.TicketId,
                    ["statusGroupId"] = move.GroupId,
                    ["statusStateId"] = move.StateId,
                    ["reason"] = reason,
                    ["triggeredByUserId"] = outcome.UserId
                }), at, ticketTenant)).Entity);

            var notification = new Dictionary<string, object?>
            {
                ["number"] = ticketNumber,
                ["group"] = group,
                ["state"] = stateAr
            };
            var message = LocalizedNotification.Encode("statusFollowFailed", notification);
            // Managers are resolved for the ticket's own tenant, which may differ from the current
            // tenant.
            foreach (var manager in await PrintJobDeadAlerts.ManagersAsync(db, ticketTenant, ct))
                added.Add(db.Notifications.Add(Notification.Create(ticketTenant, manager, message, "warning", "StatusFollowFailed")).Entity);

            // The log row and all manager notifications are saved together, so they either all
            // persist or none do.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception saveException)
        {
            foreach (var entity in added)
                db.Entry(entity).State = EntityState.Detached;
            logger.LogError(saveException,
                "Could not record the failed status follow of ticket {TicketId}", outcome.TicketId);
        }
    }
}
