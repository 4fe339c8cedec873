/*
 * Records a receipt issuance start at boot for every tenant whose metadata lacks one. It returns
 * true when every tenant was handled, and false after logging and auditing any failure other than
 * cancellation. Tenant ids are read untracked in one query, then each start is written one tenant
 * at a time.
 */
using Alnerio.Application.Automation;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

public static class ReceiptIssuanceBoot
{
    public const string StepKey = "receipts.issuance-v1";

    private static readonly TestHook<Func<Task>> FailHook = new();

    internal static Func<Task>? FailNextForTests
    {
        get => FailHook.Value;
        set => FailHook.Value = value;
    }

    public static async Task<bool> UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        try
        {
            // A test can set a hook, and it runs before any query, so the failure path can be
            // driven on demand.
            if (FailHook.Take() is { } fail)
                await fail();

            List<Guid> tenantIds = await db.TenantMetadata.AsNoTracking()
                .Where(m => m.ReceiptIssuanceSince == null).Select(m => m.TenantId).ToListAsync(ct);

            foreach (Guid tenantId in tenantIds)
            {
                // A false result is turned into an exception so it reaches the same clear, log and
                // audit path as a thrown error.
                if (!await ReceiptIssuanceStart.EnsureAsync(db, tenantId, TimeProvider.System, ct))
                    throw new InvalidOperationException(
                        $"The receipt issuance start of tenant {tenantId} could not be written.");
            }

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Detaches everything the failed step left tracked, so the audit write that follows
            // does not carry those changes with it.
            db.ChangeTracker.Clear();
            logger.LogError(ex,
                "Receipt issuance boot step {Step} failed; the readiness check sets it before the next sale",
                StepKey);
            await SystemRulesUpgrader.AuditBootFailureAsync(db, StepKey, ex, logger, ct);
            return false;
        }
    }
}
