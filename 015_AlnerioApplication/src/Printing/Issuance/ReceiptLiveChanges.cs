using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Announces freshly committed receipt-issuance rows on the <c>receipt</c> live-change channel.
/// Callers pass only ids this request is about to COMMIT (row ids it just created, found, or
/// already holds inside the committing UnitOfWork): push telegrams outlive a transaction that
/// later rolls back, so nothing uncommitted may reach this. Subscribers re-fetch over the API, so
/// the push is a payload-free nudge.
/// </summary>
public static class ReceiptLiveChanges
{
    public static async Task PushAsync(
        ITenantDbContext db,
        IUserNotificationService? push,
        IReadOnlyCollection<Guid> issuanceIds,
        ILogger logger,
        CancellationToken ct)
    {
        // With no notification service or no ids there is nothing to announce and the database is
        // not queried.
        if (push is null || issuanceIds.Count == 0)
        {
            return;
        }

        try
        {
            // Duplicate ids are dropped, and rows sharing tenant, branch and ticket collapse so
            // each screen target gets one nudge.
            var ids = issuanceIds.Distinct().ToList();
            var targets = await db.ReceiptIssuances
                .AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .Select(i => new { i.TenantId, i.BranchId, i.TicketId })
                .Distinct()
                .ToListAsync(ct);

            foreach (var target in targets)
            {
                await push.SendLiveChangeAsync(
                    target.TenantId,
                    new LiveChangeNotification("receipt", target.BranchId, TicketId: target.TicketId),
                    ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Receipt live change push failed; the screens refresh on their own clocks");
        }
    }
}
