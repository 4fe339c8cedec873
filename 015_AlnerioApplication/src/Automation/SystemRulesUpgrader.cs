using System.Text.Json;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.Application.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation;

/// <summary>
/// Brings the known system rules of already-seeded tenants up to the current
/// shipped definitions.
///
/// The rule seed (<see cref="SystemRuleDefaults"/>) runs on tenant-db
/// migration, i.e. only once per tenant. A system rule shipped afterwards --
/// or a shipped rule whose trigger was refined later -- therefore never
/// reaches tenants that were provisioned earlier. Each step matches an
/// existing rule by its stable <c>Rule.BootstrapKey</c> or, for system rules
/// seeded before the marker existed, by their shipped <c>Rule.Name</c>, and
/// re-running changes nothing.
/// </summary>
public static class SystemRulesUpgrader
{
    /// <summary>
    /// BootstrapKey of the backfill that seeds the kitchen-display Send
    /// rule. It is a one-time pass: if a tenant deliberately removes or
    /// disables the KDS rule later, re-running it must NOT resurrect the
    /// rule.
    /// </summary>
    public const string KdsSendBackfillKey = "rules.kds-send-v1";

    /// <summary>
    /// BootstrapKey of the one-time pass that records the system key of
    /// every shipped rule (see <see cref="StampSystemKeysAsync"/>).
    /// </summary>
    public const string SystemKeysBackfillKey = "rules.system-keys-v1";

    /// <summary>
    /// BootstrapKey of the one-time pass that makes the shipped close-receipt
    /// rule skip a HELD close (see <see cref="PrintReceiptSkipsHeldCloseAsync"/>).
    /// </summary>
    public const string PrintCloseHeldBackfillKey = "rules.print-close-held-v1";

    /// <summary>
    /// BootstrapKey of the one-time pass that reports rules whose actions
    /// cannot run on their trigger event (see
    /// <see cref="ReportMisfitRulesAsync"/>).
    /// </summary>
    public const string MisfitReportBackfillKey = "rules.action-event-report-v1";

    /// <summary>
    /// BootstrapKey of the one-time pass that puts the shipped close-receipt
    /// rule back on printing on every close, reverting the held-close
    /// condition. The distinct key lets the pass run even where
    /// <see cref="PrintCloseHeldBackfillKey"/> is spent.
    /// </summary>
    public const string PrintCloseIssuanceBackfillKey = "rules.print-close-issuance-v1";

    /// <summary>
    /// The audit action recorded when a tenant's close-receipt rule was
    /// reverted.
    /// </summary>
    public const string ReceiptCloseRuleRevertedAction = "ReceiptCloseRuleReverted";

    /// <summary>
    /// The audit action recorded for each tenant when the close-receipt
    /// revert fails &mdash; the evidence an operator needs, since the cause
    /// is otherwise only in the application log.
    /// </summary>
    public const string ReceiptIssuanceBootStepFailedAction = "ReceiptIssuanceBootStepFailed";

    /// <summary>
    /// Shared holder behind FailNextRevertForTests; the revert reads it through Take, so a value
    /// set once fires once.
    /// </summary>
    private static readonly TestHook<Func<Task>> FailRevertHook = new TestHook<Func<Task>>();

    /// <summary>
    /// Test hook: makes the next revert attempt(s) throw before any write,
    /// so a test can prove the revert is retried by the next caller instead
    /// of being lost to the spent key. Consumed when the revert takes it;
    /// never set in production.
    /// </summary>
    internal static Func<Task>? FailNextRevertForTests
    {
        // Reading does not consume the hook; only Take in PrintCloseIssuanceRevertAsync does.
        get => FailRevertHook.Value;
        set => FailRevertHook.Value = value;
    }

    /// <summary>
    /// Runs the upgrades. Intended for application startup (after migration).
    /// </summary>
    public static async Task UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // Matched by the shipped name and trigger; the statement is
        // idempotent on re-run.
        var upgradedRules = await db.RuleDefinitions
            .Where(r => r.IsSystem
                && r.Name == "Set entity Occupied on ticket link"
                && r.EventType == "TicketEntityLinked")
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Name, "Set entity Occupied on first order")
                .SetProperty(r => r.EventType, "OrderLineAdded")
                .SetProperty(r => r.ModifiedAt, DateTime.UtcNow), ct);
        // ExecuteUpdateAsync returns the number of rows changed, so a re-run, where no row still
        // has the old name and trigger, logs nothing.
        if (upgradedRules > 0)
            logger.LogInformation("SystemRulesUpgrader: upgraded {Count} 'Occupied' rule(s) to trigger on OrderLineAdded", upgradedRules);

        // The 'Available on close' release rule must also fire when a ticket
        // with entity links is voided (the prior Closed-only rule left
        // entities occupied after a void). Broadens only the exact shipped
        // rule shape still unedited.
        var brokenReleaseRules = await db.RuleDefinitions
            .Where(r => r.IsSystem
                && r.Name == "Set entity Available on ticket close"
                && r.EventType == "TicketStateChanged"
                && r.ConditionsJson == "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"},"
                    + "{\"type\":\"compare\",\"field\":\"ticket.hasEntityLinks\",\"operator\":\"eq\",\"value\":true}]}")
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.ConditionsJson,
                    "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"in\",\"value\":[\"Closed\",\"Voided\"]},"
                    + "{\"type\":\"compare\",\"field\":\"ticket.hasEntityLinks\",\"operator\":\"eq\",\"value\":true}]}")
                .SetProperty(r => r.ModifiedAt, DateTime.UtcNow), ct);
        // Zero when every rule is already broadened or was edited away from the exact shipped
        // JSON, since the match is by string equality.
        if (brokenReleaseRules > 0)
            logger.LogInformation("SystemRulesUpgrader: broadened {Count} entity-release rule(s) to release on Closed||Voided", brokenReleaseRules);

        // Seed the shipped KDS 'send on submit' rule wherever KDS is on but
        // the rule is missing -- one-time, see KdsSendBackfillKey.
        await SeedKdsRuleOnceAsync(db, logger, ct);

        // Entity-occupied rules for both binding modes. A missing
        // sys:entity-occupied-seat backfills the complete shipped rule; the
        // station rules live in SystemRuleDefaults.CreateStationRules.
        if (!await PresentAsync(db, "sys:entity-occupied-seat", "Set entity Occupied on seat", ct))
        {
            // any existing rule row reveals the tenant id
            var seatTenantId = await db.RuleDefinitions.Select(r => r.TenantId).FirstOrDefaultAsync(ct);
            // An empty RuleDefinitions table yields Guid.Empty; with no row to take the tenant id
            // from, the seat rule is not seeded.
            if (seatTenantId != Guid.Empty)
            {
                // The seat rule is saved here, before the station check below runs PresentAsync.
                db.RuleDefinitions.Add(SystemRuleDefaults.CreateEntitySeatRule(seatTenantId));
                await db.SaveChangesAsync(ct);
                logger.LogInformation(
                    "SystemRulesUpgrader: seeded missing '{RuleName}' rule for tenant {TenantId}",
                    "Set entity Occupied on seat", seatTenantId);
            }
        }

        // Queried again rather than reusing seatTenantId; it is still Guid.Empty only when the
        // table has no rule rows at all.
        var stationTenantId = await db.RuleDefinitions.Select(r => r.TenantId).FirstOrDefaultAsync(ct);
        if (stationTenantId != Guid.Empty)
        {
            var missingStationRules = new List<RuleDefinition>();
            // Each station rule is checked on its own, so only the missing ones are added and
            // present ones are never duplicated.
            foreach (var rule in SystemRuleDefaults.CreateStationRules(stationTenantId))
            {
                // A rule counts as present when either its key or its shipped name matches, so a
                // renamed rule that kept its key and an unstamped rule that kept its name both
                // block reseeding.
                if (!await PresentAsync(db, rule.BootstrapKey, rule.Name, ct)) missingStationRules.Add(rule);
            }
            // One save for all missing station rules; nothing is written when none are missing.
            if (missingStationRules.Count > 0)
            {
                db.RuleDefinitions.AddRange(missingStationRules);
                await db.SaveChangesAsync(ct);
                logger.LogInformation("SystemRulesUpgrader: seeded {Count} missing station rule(s) for tenant {TenantId}",
                    missingStationRules.Count, stationTenantId);
            }
        }

        // The closed-ticket-void reversal rule (both modes).
        var voidTenantId = await db.RuleDefinitions.Select(r => r.TenantId).FirstOrDefaultAsync(ct);
        // The same empty-table guard as for the seat rule: no tenant id, no seeded rule.
        if (voidTenantId != Guid.Empty
            && !await PresentAsync(db, "sys:reverse-inventory-closed-void", "Reverse inventory on closed ticket void", ct))
        {
            db.RuleDefinitions.Add(SystemRuleDefaults.CreateClosedVoidReverseRule(voidTenantId));
            await db.SaveChangesAsync(ct);
            logger.LogInformation("SystemRulesUpgrader: seeded the '{RuleName}' rule for tenant {TenantId}",
                "Reverse inventory on closed ticket void", voidTenantId);
        }

        // Record the system key of every shipped rule a tenant still carries
        // (see StampSystemKeysAsync). Placed after the entity-rule adoptions
        // above so a missing rule -- which the existing backfills just
        // re-seeded with their key -- is never stamped here too.
        await StampSystemKeysAsync(db, logger, ct);

        // Runs after StampSystemKeysAsync, so the report sees the keys stamped in this boot.
        await ReportMisfitRulesAsync(db, Descriptors.RuleDescriptors.Events, Descriptors.RuleDescriptors.Actions, logger, ct);

        // On a tenant that has run neither pass, this adds the held-close condition and the revert
        // below takes it off again in the same boot, leaving a ReceiptCloseRuleReverted audit
        // entry.
        await PrintReceiptSkipsHeldCloseAsync(db, logger, ct);

        // Put the close-receipt rule back on printing on every close; a
        // failure here does not abort the upgrade.
        await RevertCloseRuleIsolatedAsync(db, logger, null, ct);
    }

    /// <summary>
    /// Runs <see cref="PrintCloseIssuanceRevertAsync"/> on its own,
    /// swallowing any failure but cancellation: the change tracker is
    /// cleared, the failure is logged and audited, and the revert is tried
    /// again by the next caller.
    /// </summary>
    /// <returns>True when the pass ran; false when it failed &mdash; the
    /// caller journals the difference.</returns>
    public static async Task<bool> RevertCloseRuleIsolatedAsync(ITenantDbContext db, ILogger logger, IRuleCache? ruleCache, CancellationToken ct = default)
    {
        // Cancellation is not caught, so it still ends the whole upgrade.
        try
        {
            // The rule update inside commits on its own through ExecuteUpdateAsync, before any
            // SaveChangesAsync.
            await PrintCloseIssuanceRevertAsync(db, logger, ruleCache, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed save can leave the change tracker dirty.
            db.ChangeTracker.Clear();
            logger.LogError(ex,
                "SystemRulesUpgrader: the close receipt rule revert ({Key}) failed; retried before the next sale",
                PrintCloseIssuanceBackfillKey);
            // Runs after the clear so its own SaveChangesAsync carries only the failure entries.
            await AuditBootFailureAsync(db, PrintCloseIssuanceBackfillKey, ex, logger, ct);
            return false;
        }
    }

    /// <summary>
    /// Records for every tenant that a boot step failed, with the step and
    /// the reason. A failure to write the audit entries is logged and
    /// swallowed.
    /// </summary>
    public static async Task AuditBootFailureAsync(ITenantDbContext db, string step, Exception error, ILogger logger,
        CancellationToken ct)
    {
        try
        {
            // AsNoTracking keeps tenant rows out of the tracker, so this save adds only audit
            // entries.
            var tenantIds = await db.TenantMetadata.AsNoTracking().Select(t => t.TenantId).ToListAsync(ct);
            // One entry per tenant; with no tenant rows nothing is recorded, and only the log
            // holds the failure.
            foreach (var tenantId in tenantIds)
            {
                db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, ReceiptIssuanceBootStepFailedAction,
                    JsonSerializer.Serialize(new Dictionary<string, object?>
                    {
                        ["step"] = step,
                        ["reason"] = error.GetType().Name + ": " + error.Message,
                    }), DateTime.UtcNow, tenantId));
            }

            // If this save fails, the entries are cleared below so they do not linger into a later
            // save.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            db.ChangeTracker.Clear();
            logger.LogError(ex, "Could not audit the failed receipt boot step {Step}", step);
        }
    }

    /// <summary>
    /// Puts the shipped close-receipt rule back on printing on every close,
    /// once per tenant (see <see cref="PrintCloseIssuanceBackfillKey"/>).
    /// Matches the shipped shape exactly as the other passes do, so a tenant
    /// that edited the rule is left alone.
    /// </summary>
    public static async Task PrintCloseIssuanceRevertAsync(ITenantDbContext db, ILogger logger, IRuleCache? ruleCache, CancellationToken ct = default)
    {
        // Taken before any read or write, so a hook that throws leaves every tenant unmarked and
        // the pass runs again on the next call.
        var hook = FailRevertHook.Take();
        if (hook != null) await hook();

        // The key is per tenant: a run that dies between two tenants lets
        // the next run open exactly the tenants that are left.
        var pending = (await db.TenantMetadata.ToListAsync(ct)).Where(t => !t.HasAppliedBackfill(PrintCloseIssuanceBackfillKey)).ToList();
        // Once every tenant carries the key, the pass writes nothing, not even an empty save.
        if (pending.Count == 0)
            return;

        foreach (var tenant in pending)
        {
            var tenantId = tenant.TenantId;
            // Prefers a stamped rule over an unstamped one of the shipped name: ordering by "key
            // not null" descending puts the keyed row first.
            var rule = await db.RuleDefinitions.AsNoTracking()
                .Include(r => r.Actions)
                .Where(r => r.TenantId == tenantId && r.IsSystem
                    && (r.BootstrapKey == "sys:print-receipt-close" ||
                        (r.BootstrapKey == null && r.Name == "Print receipt on ticket close")))
                .OrderByDescending(r => r.BootstrapKey != null)
                .FirstOrDefaultAsync(ct);

            // Only the shape the held-close pass produced is recognised;
            // anything the tenant edited since is left alone.
            if (rule is not null && SystemRuleShape.Matches(rule.EventType, rule.ConditionsJson, rule.Actions,
                    "TicketStateChanged",
                    "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"},"
                        + "{\"type\":\"compare\",\"field\":\"ticket.closeWasHeld\",\"operator\":\"eq\",\"value\":false}]}",
                    new SystemRuleShape.ActionShape("Print", "{}", 1, "Transactional")))
            {
                // Bypasses the change tracker and commits at once; the audit entry, the markers
                // and the cache invalidation follow it.
                await db.RuleDefinitions.Where(r => r.Id == rule.Id)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(r => r.ConditionsJson,
                            "{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"}")
                        .SetProperty(r => r.ModifiedAt, DateTime.UtcNow), ct);
                // Append-only evidence of what the pass changed and why.
                db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, ReceiptCloseRuleRevertedAction,
                    JsonSerializer.Serialize(new Dictionary<string, object?>
                    {
                        ["ruleId"] = rule.Id,
                        ["from"] = "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"}," +
                                   "{\"type\":\"compare\",\"field\":\"ticket.closeWasHeld\",\"operator\":\"eq\",\"value\":false}]}",
                        ["to"] = "{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"}",
                    }),
                    DateTime.UtcNow, tenantId));
                logger.LogInformation(
                    "SystemRulesUpgrader: the close receipt rule of tenant {TenantId} prints on every close again", tenantId);
                // Only invalidated when the rule really changed; ruleCache is null when called
                // from UpgradeAsync.
                ruleCache?.Invalidate(tenantId);
            }

            // Marked even when no rule matched, so an edited or missing rule is never looked at
            // again for this tenant.
            tenant.MarkBackfillApplied(PrintCloseIssuanceBackfillKey);
            // Also closes the held-close pass for this tenant, so it never
            // puts the held-close condition back on the reverted rule.
            tenant.MarkBackfillApplied(PrintCloseHeldBackfillKey);
        }

        // A single save for all tenants; the markers and audit entries of every tenant are written
        // together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Seeds the shipped 'send on submit' rule for tenants that have KDS
    /// enabled but neither a rule with its key or name nor any send-to-KDS
    /// action.
    /// </summary>
    /// <remarks>One-time per tenant, guarded by a per-tenant backfill marker.
    /// A tenant whose KDS flag is off is not marked, so the rule is seeded
    /// once KDS is enabled later.
    /// </remarks>
    public static async Task SeedKdsRuleOnceAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // Loaded tracked so the markers set below are saved.
        var pending = (await db.TenantMetadata.ToListAsync(ct))
            .Where(t => !t.HasAppliedBackfill(KdsSendBackfillKey)).ToList();
        if (pending.Count == 0)
            return;

        foreach (var tenant in pending)
        {
            var tenantId = tenant.TenantId;

            // A rule of the shipped name counts even when it is not a system rule, and any
            // SendToKds action of the tenant counts as a rule already in place.
            var alreadyHasRule = await db.RuleDefinitions.AnyAsync(r => r.TenantId == tenantId
                    && (r.BootstrapKey == "sys:kds-send" || r.Name == "Send to KDS on order submit"), ct)
                || await db.RuleActions.AnyAsync(a => a.TenantId == tenantId
                    && a.ActionType == "SendToKds", ct);

            if (!alreadyHasRule)
            {
                // No flag row reads as false, and that tenant is treated as having KDS off.
                var kdsEnabled = await db.FeatureFlags
                    .Where(f => f.TenantId == tenantId && f.FeatureName == "KitchenDisplay")
                    .Select(f => f.IsEnabled)
                    .FirstOrDefaultAsync(ct);

                // Skipped without the marker, so the tenant is checked again on every run until
                // KDS is turned on.
                if (!kdsEnabled)
                    continue;

                db.RuleDefinitions.Add(SystemRuleDefaults.CreateKdsSendRule(tenantId));
                logger.LogInformation(
                    "SystemRulesUpgrader: seeded missing 'Send to KDS on order submit' rule for tenant {TenantId}",
                    tenantId);
            }

            // Marked whether or not the rule was seeded, so a tenant that later removes its KDS
            // rule does not get it back.
            tenant.MarkBackfillApplied(KdsSendBackfillKey);
            // Saved per tenant, so a failure partway keeps the tenants already done.
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>True if a rule with this BootstrapKey or this name exists.</summary>
    private static Task<bool> PresentAsync(ITenantDbContext db, string key, string name, CancellationToken ct) =>
        db.RuleDefinitions.AnyAsync(r => r.BootstrapKey == key || r.Name == name, ct);

    /// <summary>
    /// Reports (once per tenant) the stored rules whose actions cannot run
    /// on their own trigger event, and the rules on a before-save event
    /// with an action that stops on error. Each report is a bell alert for
    /// the tenant's managers; the misfit report is also logged.
    /// </summary>
    public static async Task ReportMisfitRulesAsync(
        ITenantDbContext db,
        IEnumerable<IEventTypeDescriptor> events,
        IEnumerable<IActionTypeDescriptor> actions,
        ILogger logger,
        CancellationToken ct = default)
    {
        // Per-tenant key (see StampSystemKeysAsync): a tenant whose report
        // died before the save gets its report again next boot.
        var pending = (await db.TenantMetadata.ToListAsync(ct))
            .Where(t => !t.HasAppliedBackfill(MisfitReportBackfillKey)).ToList();
        if (pending.Count == 0)
            return;

        // Materialised once because both lists are walked for every tenant.
        var eventList = events.ToList();
        var actionList = actions.ToList();

        foreach (var tenant in pending)
        {
            var tenantId = tenant.TenantId;

            // Projected to the scalars the check and the report need.
            var perRule = await db.RuleDefinitions
                .AsNoTracking()
                .Where(r => r.TenantId == tenantId)
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.EventType,
                    Actions = r.Actions.Select(a => a.ActionType).ToList(),
                    Stops = r.Actions.Any(a => !a.ContinueOnError),
                })
                .ToListAsync(ct);
            // A rule is named when at least one of its action types cannot run on its event type.
            var names = perRule
                .Where(r => RuleActionEventFit.MisfitActions(eventList, actionList, r.EventType, r.Actions).Count > 0)
                .Select(r => r.Name)
                .ToList();

            // Rules on a before-save event with an action that stops on
            // error are reported separately.
            var beforeSave = eventList.Where(e => e.BeforeSave).Select(e => e.EventType).ToHashSet();
            // Uses the Stops flag from the projection: at least one action of the rule has
            // ContinueOnError false.
            var stoppingMisfits = perRule
                .Where(r => r.Stops && beforeSave.Contains(r.EventType))
                .Select(r => r.Name)
                .ToList();
            // Both reports can go to the same tenant; a rule can appear in both lists.
            if (stoppingMisfits.Count > 0)
            {
                // Names are joined with the separator shown, within the 500 passed to
                // EncodeWithin.
                var body = LocalizedNotification.EncodeWithin("rulesNowRefuse",
                    new Dictionary<string, object?> { ["rules"] = string.Join("، ", stoppingMisfits) }, "rules", 500);
                // Each report looks the managers up again; a tenant with no managers gets no alert
                // but is still marked.
                foreach (var managerId in await PrintJobDeadAlerts.ManagersAsync(db, tenantId, ct))
                    db.Notifications.Add(Notification.Create(tenantId, managerId, body, "warning", "automation"));
            }
            if (names.Count > 0)
            {
                var body = LocalizedNotification.EncodeWithin("rulesNeedAttention",
                    new Dictionary<string, object?> { ["rules"] = string.Join("، ", names) }, "rules", 500);
                foreach (var managerId in await PrintJobDeadAlerts.ManagersAsync(db, tenantId, ct))
                    db.Notifications.Add(Notification.Create(tenantId, managerId, body, "warning", "automation"));

                logger.LogWarning(
                    "SystemRulesUpgrader: {Count} rule(s) of tenant {TenantId} have an action that cannot run on their event",
                    names.Count, tenantId);
            }

            // Marked even when nothing was reported, so a tenant with no misfits is not scanned
            // again.
            tenant.MarkBackfillApplied(MisfitReportBackfillKey);
        }

        // One save for the notifications and the markers of all tenants.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records the system key on every shipped rule a tenant still carries
    /// without one, matched by its shipped name.
    /// </summary>
    /// <remarks>Runs once per tenant, guarded by a per-tenant marker, so a
    /// boot that died between two tenants lets the next boot finish the
    /// tenants that are left.
    /// </remarks>
    public static async Task StampSystemKeysAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        var pending = (await db.TenantMetadata.ToListAsync(ct))
            .Where(t => !t.HasAppliedBackfill(SystemKeysBackfillKey)).ToList();
        if (pending.Count == 0)
            return;

        foreach (var tenant in pending)
        {
            var tenantId = tenant.TenantId;
            var stamped = 0;

            // Walks every catalogued key for the tenant; a key already on some rule is skipped, so
            // a key is never put on two rules.
            foreach (var key in SystemRuleCatalog.Keys)
            {
                if (await db.RuleDefinitions.AnyAsync(r => r.TenantId == tenantId && r.BootstrapKey == key, ct))
                    continue;

                // The tenant's shipped rule supplies the trigger event to
                // match.
                var shipped = await SystemRuleCatalog.FactoryAsync(key, db, tenantId, ct);
                var name = SystemRuleCatalog.NameOf(key);
                // With no shipped rule, the event filter below is off and only the name decides
                // the match.
                var eventType = shipped?.EventType ?? string.Empty;
                // Every key but sys:kds-send also requires a system rule, so
                // a tenant's own rule of the same name is never claimed.
                var system = key != "sys:kds-send";

                // The earliest created match is stamped.
                var ruleId = await db.RuleDefinitions
                    .AsNoTracking()
                    .Where(r => r.TenantId == tenantId
                        && r.BootstrapKey == null
                        && r.Name == name
                        && (shipped == null || r.EventType == eventType)
                        && (!system || r.IsSystem))
                    .OrderBy(r => r.CreatedAt)
                    .Select(r => (Guid?)r.Id)
                    .FirstOrDefaultAsync(ct);
                if (ruleId is null)
                    continue;

                // Commits at once; stamped adds the 1 or 0 rows changed, for the log below.
                stamped += await db.RuleDefinitions.Where(r => r.Id == ruleId.Value)
                    .ExecuteUpdateAsync(s => s.SetProperty(r => r.BootstrapKey, key), ct);
            }

            // Marked even when nothing was stamped, so later renames are never matched by name for
            // this tenant.
            tenant.MarkBackfillApplied(SystemKeysBackfillKey);
            if (stamped > 0)
            {
                logger.LogInformation(
                    "SystemRulesUpgrader: stamped {Count} system rule key(s) for tenant {TenantId}",
                    stamped, tenantId);
            }
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Makes the shipped close-receipt rule skip a HELD close, once per
    /// tenant, so a held close no longer prints a receipt.
    /// </summary>
    public static async Task PrintReceiptSkipsHeldCloseAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        var pending = (await db.TenantMetadata.ToListAsync(ct))
            .Where(t => !t.HasAppliedBackfill(PrintCloseHeldBackfillKey)).ToList();
        if (pending.Count == 0)
            return;

        foreach (var tenant in pending)
        {
            var tenantId = tenant.TenantId;

            // Match by the key: matching the mutable name would let a rename
            // silently exclude the tenant's close-receipt rule from this fix.
            var rule = await db.RuleDefinitions.AsNoTracking()
                .Include(r => r.Actions)
                .Where(r => r.TenantId == tenantId && r.IsSystem
                    && (r.BootstrapKey == "sys:print-receipt-close" ||
                        // not yet stamped: the original name follows
                        // unmodified shipped rules.
                        (r.BootstrapKey == null && r.Name == "Print receipt on ticket close")))
                .OrderByDescending(r => r.BootstrapKey != null).FirstOrDefaultAsync(ct);

            // Only the shipped shape is recognised; a rule the tenant edited
            // does not match and is left alone.
            if (rule is not null && SystemRuleShape.Matches(rule.EventType, rule.ConditionsJson, rule.Actions,
                "TicketStateChanged", "{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"}",
                new SystemRuleShape.ActionShape("Print", "{}", 1, "Transactional")))
            {
                await db.RuleDefinitions.Where(r => r.Id == rule.Id)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(r => r.ConditionsJson,
                            "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"},"
                            + "{\"type\":\"compare\",\"field\":\"ticket.closeWasHeld\",\"operator\":\"eq\",\"value\":false}]}")
                        .SetProperty(r => r.ModifiedAt, DateTime.UtcNow), ct);
                logger.LogInformation("SystemRulesUpgrader: the close receipt rule of tenant {TenantId} now skips a held close", tenantId);
            }

            // Marked even when the rule was edited or absent, so this tenant's rule is never
            // changed by this pass afterwards.
            tenant.MarkBackfillApplied(PrintCloseHeldBackfillKey);
        }

        await db.SaveChangesAsync(ct);
    }
}
