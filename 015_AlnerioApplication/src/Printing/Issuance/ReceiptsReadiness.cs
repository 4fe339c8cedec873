/*
 * Decides whether receipts are ready for a tenant to sell. A tenant with no metadata passes. A
 * missing issuance start is recorded on the spot. The close-rule revert backfill must be marked
 * applied, and it is run first when it is not. Any step that cannot finish returns false and logs
 * why selling waits.
 */
using Alnerio.Application.Automation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

public sealed class ReceiptsReadiness(
    ITenantDbContext db,
    TimeProvider clock,
    IRuleCache ruleCache,
    ILogger<ReceiptsReadiness> logger)
{
    public const string RequirementKey = "receipts";

    public async Task<bool> IsUsableAsync(Guid tenantId, CancellationToken ct)
    {
        TenantMetadata? meta = await db.TenantMetadata.AsNoTracking()
            .FirstOrDefaultAsync(m => m.TenantId == tenantId, ct);
        if (meta is null)
            return true;

        // Evaluated left to right, so the start is written only when the untracked snapshot shows
        // it missing.
        if (meta.ReceiptIssuanceSince is null && !await ReceiptIssuanceStart.EnsureAsync(db, tenantId, clock, ct))
        {
            logger.LogError(
                "The receipt issuance start of tenant {TenantId} could not be recorded; selling waits", tenantId);
            return false;
        }

        if (!meta.HasAppliedBackfill("rules.print-close-issuance-v1"))
        {
            // The revert's own result is not used; success is judged by re-reading the metadata,
            // because the snapshot in meta predates the revert and would still show the backfill
            // as missing.
            await SystemRulesUpgrader.RevertCloseRuleIsolatedAsync(db, logger, ruleCache, ct);
            bool revertApplied = (await db.TenantMetadata.AsNoTracking().FirstAsync(m => m.TenantId == tenantId, ct))
                .HasAppliedBackfill("rules.print-close-issuance-v1");
            if (!revertApplied)
            {
                logger.LogError(
                    "The close receipt rule revert of tenant {TenantId} has not run; selling waits", tenantId);
                return false;
            }
        }

        return true;
    }
}
