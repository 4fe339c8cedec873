/*
 * Stores fire-and-forget rule actions as deferred event rows so they can run later outside the
 * current request. EnqueueAsync checks the tenant and refuses to run while other changes are
 * pending. It then snapshots the event's properties as typed facts and builds one serialized
 * payload per queued action. It saves all rows in a single SaveChangesAsync call. When no database
 * transaction is open, it schedules an in-process wakeup that dispatches each saved row.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Alnerio.RuleEngine.Engine;
using System.Linq;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Persists FireAndForget workflow work as deferred events.
/// </summary>
public sealed class DurableRuleActionQueue(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    DeferredDispatchContext dispatch,
    TimeProvider clock,
    DeferredEventDispatcher dispatcher,
    IBackgroundActionQueue wakeups) : IDurableRuleActionQueue
{
    public async Task EnqueueAsync(
        IRuleEvent source,
        IReadOnlyList<QueuedRuleAction> actions,
        int depth,
        IReadOnlyList<Guid> activeRules,
        CancellationToken ct)
    {
        if (source.TenantId != tenant.TenantId) throw new InvalidOperationException(
            "A workflow action cannot enqueue work for another tenant.");
        // Queue rows are part of the owning transaction. If an unrelated unsaved aggregate
        // were committed with them, queuing them ourselves would violate the upstream
        // mutation/save contract and could persist state the caller did not yet approve.
        if (db.ChangeTracker.HasChanges()) throw new InvalidOperationException(
            "Cannot enqueue workflow actions while the context has unsaved changes.");

        // A terminal or ticket id is picked up only when the property holds a boxed Guid; a string
        // or any other type leaves it null.
        Guid? terminal = source.Properties.TryGetValue("terminal.id", out var raw) && raw is Guid g ? g : null;
        Guid? ticket = source.Properties.TryGetValue("ticket.id", out var tid) && tid is Guid t ? t : null;
        var scope = new DeferredScope(source.TenantId, source.BranchId, source.UserId, terminal);
        // RuleFact.Capture throws on an unsupported value type, so one unsupported property aborts
        // the whole enqueue before any row is added.
        var facts = source.Properties.ToDictionary(p => p.Key, p => RuleFact.Capture(p.Value));
        // All rows from one call share this run id, which ties the actions of a single triggering
        // event together.
        var run = Guid.NewGuid();
        var rows = new List<DeferredEvent>();
        foreach (var queued in actions)
        {
            // This check runs inside the loop but before AddRange, so one unidentified action
            // means no rows for the whole batch are saved.
            if (queued.RuleId == Guid.Empty || queued.ActionId == Guid.Empty) throw new InvalidOperationException(
                "Durable workflow work requires persisted rule and action identities.");
            var payload = new RuleActionPayloadV1(scope, ticket, run, dispatch.EventId,
                source.EventType, source.OccurredAt, facts, queued, depth, activeRules.ToArray());
            rows.Add(DeferredEvent.Create(source.TenantId, "RuleAction", 1, ticket,
                DeferredEventCodec.Serialize(payload), clock.GetUtcNow().UtcDateTime));
        }

        db.DeferredEvents.AddRange(rows);
        await db.SaveChangesAsync(ct);
        // Inside an open transaction the saved rows are not yet committed, so no wakeup is
        // scheduled here.
        if (db.Database.CurrentTransaction is null)
        {
            // Each row gets its own wakeup, which dispatches only that one (tenant, id) pair.
            foreach (var row in rows)
                wakeups.Enqueue((_, cancel) => dispatcher.DispatchAsync(
                    [(source.TenantId, row.Id)], cancel));
        }
    }
}
