using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Backfills money effects onto each tenant's own Delivery workflow, once per tenant at startup.
///
/// It writes two things and touches NOTHING else:
/// (1) the two terminal statuses' <c>MoneyEffect</c> — "delivered" gets
///     <see cref="StatusMoneyEffect.ClosesTicket"/>, "cancelled" gets
///     <see cref="StatusMoneyEffect.VoidsTicket"/> — only on the states of the tenant's Delivery group;
/// (2) the bundle's delivery print-out rule, ensured when the tenant does not hold it yet.
///
/// FAIL-CLOSED guards, per tenant, leaving the workflow exactly as is when ANY fails:
/// * ANY state of the Delivery group already carries a non-None effect;
/// * "delivered" or "cancelled" is missing, hidden or not final, or "delivered" is the initial status;
/// * the Delivery department is gone;
/// * the print-out rule cannot be created.
/// A skip is recorded in an audit row with its reason.
///
/// One transaction carries both changes and the audit row; ANY error rolls the whole tenant
/// back, so a failure can never read as success.
/// </summary>
public static class StatusMoneyEffectsUpgrader
{
    /// <summary>This tenant-metadata key is permanently consumed by one tenant's first run.</summary>
    public const string BackfillKey = "status-effects.delivery-v1";

    /// <summary>The modification-log action the backfill writes with the change it made.</summary>
    public const string BackfilledAuditAction = "StatusEffectsBackfilled";

    /// <summary>The modification-log action a tenant's skip is recorded under (the reason rides it).</summary>
    public const string SkippedAuditAction = "StatusEffectsBackfillSkipped";

    /// <summary>The flow change the re-fire rule had to introduce — recorded with the change.</summary>
    public const string FlowChange =
        "From now on payment does not close a delivery before «تم التوصيل»; the receipt prints when the order goes out.";

    /// <summary>
    /// The group and department are found by these bootstrap keys, so a tenant that renamed them is
    /// still matched and one that deleted them is skipped.
    /// </summary>
    private const string GroupKey = "wf:delivery:statuses";

    private const string DepartmentKey = "wf:delivery:dept";

    /// <summary>Strictly a test seam: runs once after the effects are saved, before the delivery rule is ensured.</summary>
    internal static Func<Task>? FailBeforeRuleForTests { get; set; }

    /// <summary>
    /// Apply the backfill to every tenant that has not applied it yet; each tenant is marked
    /// as applied once its run has come to rest.
    /// </summary>
    public static async Task UpgradeAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // All tenants are loaded up front; each one is saved separately, so a failure part way
        // leaves earlier tenants marked and later ones untouched for the next start.
        var tenants = await db.TenantMetadata.ToListAsync(ct);
        foreach (var tenant in tenants.Where(t => t.HasAppliedBackfill(BackfillKey) == false))
        {
            // An exception here propagates before the key is marked, so a failed tenant is retried
            // on the next start.
            await UpgradeTenantAsync(db, tenant.TenantId, logger, ct);
            // The metadata key is consumed only after the tenant's run (applied or skipped)
            // has come to rest.
            (await db.TenantMetadata.SingleAsync(m => m.TenantId == tenant.TenantId, ct))
                .MarkBackfillApplied(BackfillKey);
            // This save also persists a skip's audit row only when SkipAsync has not already saved
            // it; after a rollback the tracker was cleared, so only the metadata change is
            // written.
            await db.SaveChangesAsync(ct);
        }
    }

    private static async Task UpgradeTenantAsync(
        ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct)
    {
        var group = await db.TicketStateGroups.AsNoTracking()
            .FirstOrDefaultAsync(g => g.TenantId == tenantId && g.BootstrapKey == GroupKey, ct);
        // A tenant without the Delivery group is returned silently and still marked as applied,
        // with no audit row.
        if (group is null) return;

        var states = await db.TicketStateDefinitions.AsNoTracking()
            .Where(s => s.GroupKey == group.Id).ToListAsync(ct);

        var delivered = states.FirstOrDefault(s => s.Name == "delivered");
        var cancelled = states.FirstOrDefault(s => s.Name == "cancelled");

        // Checks run in this order and the first failing one names the reason, so a group that
        // already has an effect is reported as such even if statuses are also missing.
        var reason =
            states.Any(s => s.MoneyEffect != StatusMoneyEffect.None) ? "an effect is already set" :
            delivered is null || cancelled is null ? "delivered or cancelled is missing" :
            delivered.IsActive == false || cancelled.IsActive == false ? "delivered or cancelled is hidden" :
            delivered.IsTerminal == false || cancelled.IsTerminal == false ? "delivered or cancelled is not final" :
            delivered.IsInitial ? "delivered is the initial status" :
            null;

        var departmentId = await db.Departments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && d.BootstrapKey == DepartmentKey)
            .Select(d => (Guid?)d.Id).FirstOrDefaultAsync(ct);

        // Any deterministic reason is recorded before a transaction is opened.
        reason ??= departmentId is null ? "the Delivery department is gone" : null;
        // These skips write their audit row outside any transaction, since nothing else has been
        // changed yet.
        if (reason is not null)
        {
            await SkipAsync(db, tenantId, group.Id, reason, logger, ct);
            return;
        }

        IDbContextTransaction? tx = null;
        // When the caller already holds a transaction, this run joins it and neither commits nor
        // disposes it; the caller's commit decides.
        if (db.Database.CurrentTransaction is null)
            tx = await db.Database.BeginTransactionAsync(ct);
        else
            await db.Database.CurrentTransaction.CreateSavepointAsync("StatusEffectsBackfill", ct);
        try
        {
            // Tracked reloads are needed because the earlier reads were no-tracking; the other
            // display fields are passed back unchanged so only the effect moves.
            foreach (var state in await db.TicketStateDefinitions
                         .Where(s => s.Id == delivered!.Id || s.Id == cancelled!.Id)
                         .ToListAsync(ct))
            {
                state.UpdateCustom(
                    state.DisplayNameAr, state.DisplayNameEn, state.Color,
                    state.IsInitial, state.IsTerminal, state.SortOrder, state.IsActive,
                    moneyEffect: state.Id == delivered.Id
                        ? StatusMoneyEffect.ClosesTicket
                        : StatusMoneyEffect.VoidsTicket);
            }
            // Saved before the rule is ensured so the test seam can fail after the effects exist
            // and prove they are rolled back.
            await db.SaveChangesAsync(ct);

            var fail = FailBeforeRuleForTests;
            if (fail is not null)
            {
                // Cleared before it runs so the seam fires for one tenant only.
                FailBeforeRuleForTests = null;
                await fail();
            }

            // A tenant without the bundle's rule gets it created; when that is not possible,
            // the whole tenant is rolled back and recorded as skipped.
            var ruleRow = WorkflowBundleCatalog.DeliveryPrintOutRule;
            // An existing rule with this bootstrap key is left alone; only a missing one is
            // created, and a failed creation counts as having no rule.
            var noRule = await db.RuleDefinitions.AnyAsync(
                r => r.TenantId == tenantId && r.BootstrapKey == ruleRow.BootstrapKey, ct) == false &&
                (await WorkflowBundleApplier.EnsureBundleRuleAsync(
                     db, tenantId, ruleRow, departmentId!.Value, ct)).HasValue == false;
            if (noRule)
            {
                // The effects saved above are undone and the tracker cleared before the skip row
                // is written, so that row is saved on its own and the caller's save does not
                // resurrect the effects.
                if (tx is null)
                    await db.Database.CurrentTransaction!.RollbackToSavepointAsync(
                        "StatusEffectsBackfill", CancellationToken.None);
                await RollBackAsync(db, tx);
                tx = null;
                await SkipAsync(db, tenantId, group.Id, "the customer receipt document is gone", logger, ct);
                return;
            }

            db.AuditLog.Add(Audit(tenantId, BackfilledAuditAction, new Dictionary<string, object>
            {
                ["statusGroupId"] = group.Id,
                ["closesTicketStateId"] = delivered.Id,
                ["voidsTicketStateId"] = cancelled.Id,
                ["printRule"] = ruleRow.NameAr,
                ["flowChange"] = FlowChange,
            }));
            await db.SaveChangesAsync(ct);
            // With a caller-owned transaction nothing is committed here, so the changes are
            // durable only when the caller commits.
            if (tx is not null) await tx.CommitAsync(ct);
            logger.LogInformation(
                "StatusMoneyEffectsUpgrader: tenant {TenantId}'s Delivery workflow now closes on delivered, voids on cancelled and prints when the order goes out",
                tenantId);
        }
        catch
        {
            // Any failure, including cancellation, undoes this tenant's effects and rule before
            // the error reaches the loop.
            if (tx is null && db.Database.CurrentTransaction is { } outer)
                await outer.RollbackToSavepointAsync("StatusEffectsBackfill", CancellationToken.None);
            await RollBackAsync(db, tx);
            throw;
        }
        finally
        {
            // After RollBackAsync has already disposed it, tx is null, so it is not disposed
            // twice.
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Roll the transaction back and drop the tracked edits, so the caller saves a CLEAN
    /// context.
    /// </summary>
    private static async Task RollBackAsync(ITenantDbContext db, IDbContextTransaction? tx)
    {
        if (tx is not null)
        {
            // Rollback ignores the caller's token so a cancelled run still undoes its writes.
            await tx.RollbackAsync(CancellationToken.None);
            await tx.DisposeAsync();
        }
        // Clearing drops every tracked entity, including any the caller was tracking in the same
        // context.
        db.ChangeTracker.Clear();
    }

    private static async Task SkipAsync(
        ITenantDbContext db, Guid tenantId, Guid groupId, string reason, ILogger logger, CancellationToken ct)
    {
        db.AuditLog.Add(Audit(tenantId, SkippedAuditAction, new Dictionary<string, object>
        {
            ["statusGroupId"] = groupId,
            ["reason"] = reason,
        }));
        await db.SaveChangesAsync(ct);
        logger.LogInformation(
            "StatusMoneyEffectsUpgrader: tenant {TenantId}'s Delivery workflow left as it is ({Reason})",
            tenantId, reason);
    }

    /// <summary>
    /// The entry carries an empty user id because the backfill runs at startup with no acting user.
    /// </summary>
    private static AuditLogEntry Audit(
        Guid tenantId, string action, Dictionary<string, object> payload) =>
        AuditLogEntry.Create(
            Guid.Empty,
            action,
            System.Text.Json.JsonSerializer.Serialize(payload),
            DateTime.UtcNow,
            tenantId);
}
