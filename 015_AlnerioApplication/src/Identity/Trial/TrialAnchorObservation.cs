using System.Globalization;
using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Trial;

/// <summary>
/// The start-up guardian of the trial anchor: reads the file copy and the database copy
/// (<c>TenantMetadata.TrialAnchor</c>, round-trip UTC), the earliest install evidence (when the
/// tenant metadata row was created) and the first recorded sale, lets
/// <see cref="TrialAnchorPolicy"/> decide, writes back the copies it names and records a tamper
/// reason in the audit log.
/// </summary>
public static class TrialAnchorObservation
{
    /// <summary>The audit action recorded when the policy reports a tamper reason.</summary>
    public const string RecreatedAuditAction = "TrialAnchorRecreated";

    public static async Task<TrialAnchorOutcome> ObserveAsync(
        ITenantDbContext db, ITrialAnchorFile file, DateTime nowUtc, ILogger logger, CancellationToken ct = default)
    {
        // The desktop database holds exactly one tenant.
        var metadata = await db.TenantMetadata.FirstAsync(ct);
        var fileStart = file.Read();
        DateTime? databaseStart = DateTime.TryParse(metadata.TrialAnchor, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;
        var evidence = DateTime.SpecifyKind(metadata.CreatedAt, DateTimeKind.Utc);
        var firstSale = await db.Tickets.Where(t => t.TenantId == metadata.TenantId).MinAsync(t => t.SoldAt, ct);

        var decision = TrialAnchorPolicy.Decide(fileStart, databaseStart,
            databaseStart is null && !string.IsNullOrWhiteSpace(metadata.TrialAnchor), evidence, nowUtc, firstSale);
        // Null only when both copies exist and agree.
        if (decision is null)
            return new(fileStart!.Value, fileStart, databaseStart, evidence, null, false);

        if (decision.WriteFile)
            file.Write(decision.AnchorUtc);
        if (decision.WriteDatabase)
            metadata.TrialAnchor = DateTime.SpecifyKind(decision.AnchorUtc, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);
        if (decision.TamperReason is { } reason)
        {
            db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, RecreatedAuditAction, JsonSerializer.Serialize(
                new Dictionary<string, object?>
                {
                    ["reason"] = reason,
                    ["anchorUtc"] = decision.AnchorUtc,
                    ["fileStartUtc"] = fileStart,
                    ["databaseStartUtc"] = databaseStart,
                }), nowUtc, metadata.TenantId));
            logger.LogWarning("Trial anchor recreated ({Reason}): the trial is anchored at {AnchorUtc:o}", reason, decision.AnchorUtc);
        }
        await db.SaveChangesAsync(ct);
        return new(decision.AnchorUtc, fileStart, databaseStart, evidence, decision.TamperReason, decision.Changed);
    }
}
